/// <summary>Texts of the mail queue by resource number; the texts are resources this tree does not hold, so the key stands for its text.</summary>
public static class maildef
{
    public static string gby(int key, string defaultText = "") => em.gby(key, defaultText);
}
