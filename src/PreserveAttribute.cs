/*
 * Declares an internal, empty attribute class with only a parameterless constructor.
 */
using System;

internal class PreserveAttribute : Attribute
{
    public PreserveAttribute()
    {
    }
}
