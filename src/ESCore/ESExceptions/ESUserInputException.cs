namespace ESCore.ESExceptions
{
    /// <summary>The user-input error under the name ESAgentSet (cTmpRmdRepo.cs) gives it.</summary>
    public class ESUserInputException : ObraVan.ESUserInputException
    {
        public ESUserInputException(int no, params string[] args) : base(no, args) { }
    }
}
