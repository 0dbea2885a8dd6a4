/*
 * Enumerates three primitive value kinds for telling what sort of value is edited.
 */
using System;

namespace CyvoTro.Freedom.NavigationParameters
{
    public enum EditPrimitiveType
    {
        Integer,
        Decimal,
        String
    }
}
