/*
 * A compile-time false constant. Referencing assemblies embed its value when they are built.
 */
using System;

namespace ValteMex.NetPath.Shared
{
    public class Settings
    {
        public const Boolean IsObsoleteAnError = false;
    }
}
