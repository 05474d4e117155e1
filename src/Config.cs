/*
 * Holds the fetched flags and link that gate search and updates.
 */
namespace Mp3_Fusion
{
    public class Config
    {
        public bool ac;
        public bool de;
        public string rd;
    }
}
