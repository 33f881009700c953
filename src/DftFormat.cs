using System;
using System.Globalization;

/// <summary>The format the session reply writes dates in ("yyyy-MM-dd HH:mm:ss"), independent of the machine's culture.</summary>
public class DftFormat : IFormatProvider
{
    public object GetFormat(Type formatType) => CultureInfo.InvariantCulture.GetFormat(formatType);
}
