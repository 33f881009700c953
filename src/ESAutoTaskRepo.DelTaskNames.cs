public partial class ESAutoTaskRepo
{
    /// <summary>ESDelTaskRepo's names for ClearTaskSche and UpdateSche.</summary>
    internal void DelSche(int taskId) => ClearTaskSche(taskId);
    internal void AddSche(ESAutoTask task) => UpdateSche(task);
}
