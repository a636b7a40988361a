/*
 * A class and profession pair naming one starting hero.
 */
namespace HeroesHaveJobs.Core.Data
{
    public sealed class StartingHero
    {
        public string Class;
        public string Profession;
    }
}
