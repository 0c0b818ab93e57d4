namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The owner of a button list, handed in by the caller that builds the list.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
