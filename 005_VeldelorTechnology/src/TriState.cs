namespace Veldelor.Technology
{
    /// <summary>
    /// A yes/no value that can also be not yet known.
    /// </summary>
    public enum TriState
    {
        Unknown = 0,
        Yes,
        No
    }
}
