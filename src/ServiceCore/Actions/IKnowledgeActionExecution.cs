namespace Solution.ServiceCore.Actions
{
    /// <summary>
    /// A plugin that executes the knowledge of type <typeparamref name="T"/> behind some ActionUris.
    /// </summary>
    public interface IKnowledgeActionExecution<T>
    {
        bool CanHandleActionUri(string actionUri);

        void Shutdown();
    }
}
