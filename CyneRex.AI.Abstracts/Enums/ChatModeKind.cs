namespace CyneRex.AI.Abstracts.Enums
{
    /// <summary>How a chat turn is run.</summary>
    public enum ChatModeKind
    {
        Agent,
        Assistant,
        Generation,
        Rag
    }
}
