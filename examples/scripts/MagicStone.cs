/*
 * Double-clicking the stone sends a young mobile the welcome gump through Greet and tells any
 * other mobile that it is silent; Quick sends the same gump directly.
 */
namespace Server.Items
{
    public class MagicStone : Item
    {
        public int Charges { get; set; }

        public override void OnDoubleClick(Mobile from)
        {
            if (from.Young)
            {
                Greet(from);
            }
            else
            {
                from.SendMessage("The stone is silent.");
            }
        }

        public void Greet(Mobile from)
        {
            from.SendGump(new WelcomeGump(from));
        }

        public void Quick(Mobile from) => from.SendGump(new WelcomeGump(from));
    }
}
