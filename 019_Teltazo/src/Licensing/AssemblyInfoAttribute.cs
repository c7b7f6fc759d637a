/*
 * Declares an attribute that takes one string argument and discards it.
 */
using System;

namespace Licensing;

internal class AssemblyInfoAttribute : Attribute
{
    public AssemblyInfoAttribute(string str) {
    }
}
