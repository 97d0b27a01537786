namespace JALDALIX.Core.Qc41
{
    /// <summary>Kind of a traffic object. Stored as an int in XDATA and used as a sort key:
    /// keep the order and never renumber.</summary>
    public enum Qc41Kind { Sign = 0, Marking = 1, Delineator = 2, Cone = 3 }
}
