using System;

/// <summary>Proxy through which a client reaches the server; none of its settings are read by this code.</summary>
[Serializable]
public class ProxyInfo
{
}
