/// <summary>State of a reserved auto number (ES_IdUsed.State) as a session leaves it (see ESStdAutoIdRepo).</summary>
public enum ESEnSesState
{
    /// <summary>Reserved and not saved: freed when its session ends.</summary>
    GogoLogout = 1,
    /// <summary>Saved with its record.</summary>
    RetrieveGone = 2,
    /// <summary>Saved, then given up by the user of the session.</summary>
    DelMarkByUser = 3
}
