namespace Ixrodor
{
    /// <summary>
    /// Names a board; peers meet in the category of its name.
    /// </summary>
    public class BoardKey
    {
        public readonly string Name;

        public BoardKey(string name)
        {
            this.Name = name;
        }
    }
}
