/*
 * Marker attribute with no data that can only be placed on properties.
 */
using System;

namespace CyvoTro.Freedom.Data.Core
{
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute
    {
        
    }
}
