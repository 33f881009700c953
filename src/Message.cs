/// <summary>Message texts by number (the resources this tree does not hold): the key stands for its text.</summary>
public static class Message
{
    public static string gcb(int key) => em.gcb(key);
}
