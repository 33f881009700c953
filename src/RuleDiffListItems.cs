using System.Collections.Generic;

/// <summary>References found by RuleDiffListRepo.GetAll.</summary>
public class RuleDiffListItems : List<RuleDiffListItem>
{
}
