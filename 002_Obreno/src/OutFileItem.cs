namespace Obreno
{
    /// <summary>
    /// One output name of a picture, and the transfer rule that gave it.
    /// </summary>
    public class OutFileItem
    {
        public string Name { get; set; }
        public CopierViewModel Copier { get; set; }
    }
}
