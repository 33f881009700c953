// Stand-in for the registration COM object (CoESDBWrapperLib.cESDBWrapperReg) that this tree lacks.
// It knows no registration, so it always refuses: GetRegDate gives no date and says why. Nothing
// behind the registration check (a new application database's protection key) passes it.
namespace CoESDBWrapperLib
{
    public class cESDBWrapperReg
    {
        public const int NotRegistered = 1;

        public int errNumber { get; private set; }
        public string errDescription { get; private set; } = "";

        /// <summary>The registration date of this installation: there is none, so false.</summary>
        public bool GetRegDate(out int year, out int month, out int day)
        {
            year = month = day = 0;
            errNumber = NotRegistered;
            errDescription = "not_registered";
            return false;
        }
    }
}
