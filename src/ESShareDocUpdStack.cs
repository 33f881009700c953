using System.Collections.Generic;

/// <summary>
/// The updates one session saved into a shared document, oldest first, as the client sends them with
/// a save (cESM.CaseSave). ESShareDocRepo.Save stores them as JSON for the other holders of the document.
/// </summary>
public class ESShareDocUpdStack : List<string>
{
}
