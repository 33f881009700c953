/// <summary>
/// Plain data holder of two string fields and one integer, with no behavior.
/// </summary>
public class _BORela
{

        public string Pk;
        public string Fk;
        public int Prompt;
}
