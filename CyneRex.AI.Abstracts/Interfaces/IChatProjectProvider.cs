namespace CyneRex.AI.Abstracts.Interfaces
{
    /// <summary>The project the host has open, as the chat sees it.</summary>
    public interface IChatProjectProvider
    {
        (string name, string directory, string id) GetSnapshot();

        void Update(string projectName, string projectDirectory, string projectId);
    }
}
