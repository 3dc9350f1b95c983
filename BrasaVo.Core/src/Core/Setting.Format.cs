using System;
using System.Globalization;

namespace BrasaVo.Core
{
    public sealed partial class Setting<T>
    {
        /// <summary>A value as the configuration prints it, so that TryParse reads it back.</summary>
        private static string Format(T value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };
    }
}
