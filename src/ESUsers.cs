using System;
using System.Linq;
using ObraVan;

/// <summary>A list of users, keyed by name or login and by id as the caller adds them.</summary>
public class ESUsers : BOList<ESUser>
{
    /// <summary>Whether a user of this login is in the list (logins compare without case, as the database does).</summary>
    public bool ExistLogin(string login) => this.Any(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase));
}
