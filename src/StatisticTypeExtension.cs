/*
 * Reads attributes placed on StatisticType members by reflecting on each member's field, giving a
 * display description, a unit and a sort order, each with a fallback when the attribute is absent.
 */
using System.ComponentModel;

public static class StatisticTypeExtension
{
    public static string GetDescription(this StatisticType type)
    {
        // The field is found by the value's name, so the value must be a single named member.
        DescriptionAttribute[] attributes = (DescriptionAttribute[])type.GetType().GetField(type.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
        return attributes.Length == 0 ? type.ToString() : attributes[0].Description;
    }

    public static string GetUnit(this StatisticType type)
    {
        UnitAttribute[] attributes = (UnitAttribute[])type.GetType().GetField(type.ToString()).GetCustomAttributes(typeof(UnitAttribute), false);
        return attributes.Length == 0 ? string.Empty : attributes[0].Unit;
    }

    public static OrderBy GetOrderBy(this StatisticType type)
    {
        OrderByAttribute[] attributes = (OrderByAttribute[])type.GetType().GetField(type.ToString()).GetCustomAttributes(typeof(OrderByAttribute), false);
        // No attribute means Descending, matching OrderByAttribute's own default.
        return attributes.Length == 0 ? OrderBy.Descending : attributes[0].OrderBy;
    }
}
