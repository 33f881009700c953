/// <summary>The facade's session scratch: aed lists the record ids already deleted; aef forgets them.</summary>
public class ba
{
    public string aed = "";

    public void aef() => aed = "";
}
