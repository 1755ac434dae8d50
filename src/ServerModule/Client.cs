/*
 * Holds one player's state for the server: connection and endpoint data, the chosen character and
 * special card, and the per-comment scoring lists. The per-comment lists each start with three
 * slots, and a comment index picks the same slot in reactionsComment, reportComment and followers.
 * calculateFollowers reads the first two of these lists to rewrite the third.
 */
using System.Net;
using System.Collections.Generic;

namespace ServerModule
{
    public class Client
    {
        public string id;
        public bool connected;
        public string type;
        public int character;
        public int specialCard;
        public float timeOut;
        public IPEndPoint remoteEP;
        public bool ready;

        public List<string> comments;
        public List<int> followers;
        public List<int> specialsFollowers;
        public List<List<int>> reactionsComment;
        public List<List<int>> shareComment;
        public List<List<int>> reportComment;

        public bool viral;
        public int viralRound;
        public bool trolled;
        public int trolledRound;

        public int reactions;
        public int totalFollowers;

        /// <summary>
        /// Special cards the server applies, by card number.
        /// </summary>
        public enum specialCardEnum
        {
            BOOST = 2,
            VIRAL = 3,
            REPORT = 4,
            RESET = 6,
            TROLL = 7
        }

        public Client()
        {
            connected = true;
            comments = new List<string>();
            // Holds three slots, one per comment index. calculateFollowers expects reportComment
            // and followers to have at least as many slots as reactionsComment.
            followers = new List<int> { 0, 0, 0};
            specialsFollowers = new List<int> { 0, 0, 0 };
            reactionsComment = new List<List<int>> { new List<int>(), new List<int>(), new List<int>() };
            shareComment = new List<List<int>> { new List<int>(), new List<int>(), new List<int>() };
            reportComment = new List<List<int>> { new List<int>(), new List<int>(), new List<int>() };

        }

        public void calculateFollowers(List<Client> clients)
        {
            var index = 0;
            foreach(List<int> r in reactionsComment){
                // A slot with two or more reports is skipped, so its follower count keeps its
                // earlier value.
                if(reportComment[index].Count < 2)
                {
                    var cont = 0;
                    foreach (int reaction in r)
                    {
                        // Reaction 0 adds 10, reaction 3 subtracts 10, and any other code adds
                        // nothing, so reactions {0, 0, 3, 1} give 10.
                        switch (reaction)
                        {
                            case 0:
                                cont += 10;
                                break;
                            case 3:
                                cont -= 10;
                                break;
                        }
                    }
                    // The count replaces the slot's earlier value rather than adding to it.
                    followers[index] = cont;
                }
                index++;
            }
        }
    }
}
