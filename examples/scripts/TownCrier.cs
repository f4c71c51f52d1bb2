/*
 * A creature that says each announced news text aloud through Say.
 */
namespace Server.Mobiles
{
    public class TownCrier : BaseCreature
    {
        public bool Shouting { get; set; }

        public virtual void Announce(string news)
        {
            Say(news);
        }
    }
}
