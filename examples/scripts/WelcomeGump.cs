/*
 * Builds a welcome gump at 50,50 that greets the mobile by name. Young mobiles get a reply button
 * with id 1, and others get an HTML welcome-back box instead. Pressing that button sends a fresh
 * WelcomeGump built for the same mobile, and id 0 does nothing. Before returning, the constructor
 * closes any WelcomeGump the mobile already has open.
 */
using Server.Network;

namespace Server.Gumps
{
    public class WelcomeGump : Gump
    {
        public WelcomeGump(Mobile from) : base(50, 50)
        {
            AddPage(0);
            AddBackground(0, 0, 300, 200, 9270);
            AddLabel(20, 20, 1152, "Welcome, " + from.Name);

            if (from.Young)
                AddButton(20, 160, 4005, 4007, 1, GumpButtonType.Reply, 0);
            else
                AddHtml(20, 60, 260, 80, "<center>Welcome back</center>", true, false);

            from.CloseGump(typeof(WelcomeGump));
        }

        public override void OnResponse(NetState sender, RelayInfo info)
        {
            switch (info.ButtonID)
            {
                case 1:
                    sender.Mobile.SendGump(new WelcomeGump(sender.Mobile));
                    break;
                case 0:
                    break;
            }
        }
    }
}
