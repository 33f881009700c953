using System;

/// <summary>Marks a row type with how its table is treated: whether access to it is authorised and whether it is cached beforehand.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class ESTableAttribute : Attribute
{
    public bool authorize { get; set; }
    public bool preCache { get; set; }
}
