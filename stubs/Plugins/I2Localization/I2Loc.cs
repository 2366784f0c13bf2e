// Stand-in for the I2 Localization plug-in (I2.Loc): the scripts import its namespace but use nothing from it, so it is empty.
namespace I2.Loc { internal static class NamespacePlaceholder { } }
