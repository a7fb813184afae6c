/*
 * Value types a settings item can have, each with a Description attribute holding its display
 * text.
 */
namespace Alnotor.MobileSMARTS.Desktop.ViewModels
{
    using System.ComponentModel;

    public enum SettingsItemType
    {
        [Description("Целое число")]
        IntType,
        [Description("Дробное число")]
        DoubleType,
        [Description("Да/Нет")]
        BoolType,
        [Description("Строка")]
        StringType,
    }
}
