// The example host: it does BepInEx's and the game's part on the stand-ins of stubs/, so that every
// job of the plug-in can be run by hand. Commands are read from standard input, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using FateBound;
using Photon.Pun;
using UnityEngine;

namespace FateBound.Example
{
    /// <summary>
    /// Holds the players in join order. Only Players[0] is marked IsMine, so Local and the camera
    /// always follow the first player who joined.
    /// </summary>
    public sealed class GameHost
    {
        /// <summary>
        /// Returned for an unknown command, for a wrong number of words, and for any argument that
        /// fails to parse.
        /// </summary>
        const string Usage = "usage: join X Y Z | move N X Y Z | look X Y Z | hurt N injury|hunger|poison AMOUNT | stamina N VALUE"
            + " | airport on|off | key NAME | hold NAME | release NAME | room off|host|client | deliver | segment N"
            + " | box X Y Z SX SY SZ | run N | show | quit";

        public readonly List<Character> Players = new List<Character>();
        public Camera Camera { get; private set; }
        public Character Local => Players.FirstOrDefault();

        // As BepInEx: the plug-in is created the way the loader does; as the game: notices and a camera.
        public static GameHost Start(string bepInExRoot)
        {
            // This must be set before the plug-in is added, because the BaseUnityPlugin
            // constructor builds the settings file path from it.
            Paths.BepInExRootPath = bepInExRoot;
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            new GameObject("UI_Notifications").AddComponent<UI_Notifications>();
            var host = new GameHost();
            host.Camera = new GameObject("Main Camera").AddComponent<Camera>();
            return host;
        }

        // As the game makes a player: the patched Character.Awake adds the plug-in's controller.
        public Character Join(Vector3 centre)
        {
            var go = new GameObject("Character");
            go.transform.position = centre;
            PhotonView view = go.AddComponent<PhotonView>();
            // Actor numbers run 1, 2, 3 in join order. They match the N that Player(n) turns into
            // Players[n - 1].
            view.OwnerActorNr = Players.Count + 1;
            view.IsMine = Players.Count == 0;
            // Added before Character, so that Character.Awake finds this component when it stores
            // refs.afflictions.
            go.AddComponent<CharacterAfflictions>();
            Character c = go.AddComponent<Character>();
            Players.Add(c);
            return c;
        }

        // The camera follows this machine's player's head.
        public void Run(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                // Before each frame the camera is put at the local player's head. With no players,
                // the camera stays where it is.
                if (Local != null) Camera.transform.position = Local.Head;
                Engine.Frame();
            }
        }

        /// <summary>
        /// Holds the key down across one frame of Run and then releases it.
        /// </summary>
        public void Press(KeyCode key)
        {
            Engine.KeyDown(key);
            Run(1);
            Engine.KeyUp(key);
        }

        public static void Main()
        {
            GameHost host = Start(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
            string line;
            // Stops at the end of input or at a line that is "quit" after trimming.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length > 0) Console.WriteLine(host.Execute(line));
            }
        }

        // Runs one command and returns what it has to say.
        public string Execute(string line)
        {
            // A null separator splits on any whitespace, and runs of spaces give no empty words.
            string[] w = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                // The key is the command name plus its argument count. For example, "move 2 1 0 3"
                // gives "move/4". A wrong argument count therefore matches no case and falls
                // through to Usage.
                switch (w[0] + "/" + (w.Length - 1))
                {
                    case "join/3":
                        Join(Vec(w, 1));
                        return "player " + Players.Count + " joined";
                    case "move/4":
                        Player(w[1]).Center = Vec(w, 2);
                        return "moved";
                    case "look/3":
                        Camera.transform.forward = Vec(w, 1);
                        return "looking " + Camera.transform.forward;
                    case "hurt/3":
                        Player(w[1]).refs.afflictions.AddStatus(Status(w[2]), Num(w[3]), false, false, false, false);
                        return "hurt";
                    case "stamina/2":
                        Character c = Player(w[1]);
                        // Sets stamina to VALUE by adding the difference. With 100 stamina,
                        // "stamina 1 30" adds -70. A negative VALUE ends at 0, because AddStamina
                        // clamps at 0.
                        c.AddStamina(Num(w[2]) - c.GetTotalStamina());
                        return "stamina " + c.GetTotalStamina().ToString("F0");
                    case "airport/1":
                        // Applies to every player, whatever N is. Any word other than on or off
                        // throws FormatException and gives Usage.
                        foreach (Character p in Players) p.inAirport = OnOff(w[1]);
                        return "airport " + w[1];
                    case "key/1":
                        Press(Key(w[1]));
                        return "pressed " + w[1];
                    case "hold/1":
                        // Unlike key, hold and release let a key stay down across several run
                        // commands.
                        Engine.KeyDown(Key(w[1]));
                        return "holding " + w[1];
                    case "release/1":
                        Engine.KeyUp(Key(w[1]));
                        return "released " + w[1];
                    case "room/1":
                        // An unknown mode breaks out of the switch instead of throwing, and so
                        // reaches Usage.
                        if (w[1] != "off" && w[1] != "host" && w[1] != "client") break;
                        // host sets both InRoom and IsMasterClient. client sets InRoom only. off
                        // clears both.
                        PhotonNetwork.InRoom = w[1] != "off";
                        PhotonNetwork.IsMasterClient = w[1] == "host";
                        return "room " + w[1];
                    case "deliver/0":
                        // Runs here the RPCs that were sent to Others and queued, and reports how
                        // many there were.
                        return "delivered " + PhotonNetwork.DeliverQueued() + " RPC(s)";
                    case "segment/1":
                        MapHandler.CurrentSegmentNumber = int.Parse(w[1], CultureInfo.InvariantCulture);
                        return "segment " + MapHandler.CurrentSegmentNumber;
                    case "box/6":
                        var box = new GameObject("Terrain").AddComponent<BoxCollider>();
                        box.transform.position = Vec(w, 1);
                        // Words 1 to 3 give the centre and words 4 to 6 give the size.
                        box.size = Vec(w, 4);
                        return "box added";
                    case "run/1":
                        Run(int.Parse(w[1], CultureInfo.InvariantCulture));
                        return "ran " + w[1] + " frame(s)";
                    case "show/0":
                        return Show();
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
            {
            }
            // Also reached when a player number is 0 or past the last player
            // (ArgumentOutOfRangeException is an ArgumentException) and when a key name is
            // unknown. Other exception types are not caught.
            return Usage;
        }

        string Show()
        {
            var sb = new StringBuilder();
            foreach (Character p in Players)
            {
                CharacterAfflictions a = p.refs.afflictions;
                sb.AppendLine("player " + p.photonView.OwnerActorNr + (p.IsLocal ? " (this machine)" : "") + " centre " + p.Center
                    + " injury " + F(a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury))
                    + " hunger " + F(a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger))
                    + " poison " + F(a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison))
                    + " stamina " + p.GetTotalStamina().ToString("F1", CultureInfo.InvariantCulture) + " force " + p.ReceivedForce);
            }
            foreach (ChainView chain in Chains()) sb.AppendLine(chain.ToString());
            // Empty screen texts are dropped, and line breaks inside a text become " / ", so the
            // whole screen fits on one line.
            sb.Append("screen: " + string.Join(" | ", Engine.ScreenText.Where(t => t.Length > 0).Select(t => t.Replace("\n", " / "))));
            return sb.ToString();
        }

        /// <summary>The chains as drawn: a line, or the rings of the links mesh, one pair of objects a chain.</summary>
        public static List<ChainView> Chains()
        {
            var views = new List<ChainView>();
            foreach (LineRenderer line in Resources.FindObjectsOfTypeAll<LineRenderer>())
            {
                // Chains are found by name prefix. The links object belongs to a line when its
                // name has the same suffix after the prefix.
                if (!line.gameObject.name.StartsWith("FateChainLine_")) continue;
                string links = line.gameObject.name.Replace("FateChainLine_", "FateChainLinks_");
                MeshRenderer rend = Resources.FindObjectsOfTypeAll<MeshRenderer>().FirstOrDefault(r => r.gameObject.name == links);
                // A chain stays "hidden" with no points when neither its links renderer nor its
                // line is enabled.
                var view = new ChainView { Colour = line.startColor, Mode = "hidden", Points = new Vector3[0] };
                // An enabled links mesh wins over the line, even if the line is also enabled.
                if (rend != null && rend.enabled)
                {
                    // Each ring of the mesh is 10 × 6 vertices; its centre stands for a point.
                    Vector3[] v = rend.GetComponent<MeshFilter>().sharedMesh.vertices;
                    view.Mode = "links";
                    // With 600 vertices this gives 10 points, each the mean of its own 60
                    // vertices. Vertices left over after the last full 60 add no point.
                    view.Points = Enumerable.Range(0, v.Length / 60)
                        .Select(i => v.Skip(i * 60).Take(60).Aggregate(Vector3.zero, (s, x) => s + x) / 60f).ToArray();
                    // Lowest is taken over all vertices, not over the ring centres, so it is the
                    // bottom of the rings.
                    view.Lowest = v.Min(x => x.y);
                }
                else if (line.enabled)
                {
                    view.Mode = "line";
                    view.Points = Enumerable.Range(0, line.positionCount).Select(line.GetPosition).ToArray();
                    view.Lowest = view.Points.Min(x => x.y);
                }
                views.Add(view);
            }
            return views;
        }

        /// <summary>
        /// Player numbers are one-based, so "1" is Players[0].
        /// </summary>
        Character Player(string n) => Players[int.Parse(n, CultureInfo.InvariantCulture) - 1];

        static Vector3 Vec(string[] w, int i) => new Vector3(Num(w[i]), Num(w[i + 1]), Num(w[i + 2]));
        /// <summary>
        /// The invariant culture means a decimal point is always ".", whatever the machine's
        /// locale.
        /// </summary>
        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static string F(float v) => v.ToString("F3", CultureInfo.InvariantCulture);
        /// <summary>
        /// The name match ignores case, so "space" and "Space" give the same key.
        /// </summary>
        static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

        /// <summary>
        /// Only lowercase "on" and "off" are accepted.
        /// </summary>
        static bool OnOff(string s) => s == "on" ? true : s == "off" ? false : throw new FormatException();

        /// <summary>
        /// The Cold status is not offered here.
        /// </summary>
        static CharacterAfflictions.STATUSTYPE Status(string s)
        {
            switch (s)
            {
                case "injury": return CharacterAfflictions.STATUSTYPE.Injury;
                case "hunger": return CharacterAfflictions.STATUSTYPE.Hunger;
                case "poison": return CharacterAfflictions.STATUSTYPE.Poison;
                default: throw new FormatException();
            }
        }
    }

    /// <summary>
    /// The drawn state of one chain, as collected by GameHost.Chains.
    /// </summary>
    public sealed class ChainView
    {
        public string Mode;
        public Vector3[] Points;
        public float Lowest;
        public Color Colour;

        public override string ToString()
        {
            // A hidden view has an empty Points array, so returning here keeps First and Last from
            // being called on it.
            if (Mode == "hidden") return "chain: hidden";
            return "chain: " + Mode + ", " + Points.Length + " points, first " + Points.First() + ", last " + Points.Last()
                + ", lowest y " + Lowest.ToString("F2", CultureInfo.InvariantCulture) + ", colour " + Colour;
        }
    }
}
