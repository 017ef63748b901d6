namespace Calvabex
{
    /// <summary>
    /// Whose progress is loaded and saved. Loaders tell profiles apart by Name.
    /// </summary>
    public interface IAchProfile
    {
        string Name { get; }
    }

    public class AchProfile : IAchProfile
    {
        public string Name { get; protected set; }
        public AchProfile(string name) { Name = name; }
    }
}
