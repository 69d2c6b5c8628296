/*
 * Attribute holding a sort direction, Descending unless one is given; GetOrderBy reads it.
 */
using System;

public class OrderByAttribute : Attribute
{
    public OrderBy OrderBy { get; }

    public OrderByAttribute(OrderBy orderBy = OrderBy.Descending)
    {
        OrderBy = orderBy;
    }
}
