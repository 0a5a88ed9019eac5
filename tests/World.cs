using System;
using System.IO;
using System.Linq;
using System.Reflection;
using FateBound;
using FateBound.Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The plug-in keeps its state in statics: tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FateBound.Tests
{
    /// <summary>
    /// A fresh game for one test: the plug-in loaded by the example host in a temporary BepInEx
    /// folder, the statics of the plug-in and the stand-ins set back to their start.
    /// </summary>
    sealed class World : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "fatebound-" + Guid.NewGuid().ToString("N"));
        public readonly GameHost Host;

        public World(string config = null)
        {
            Engine.Reset();
            foreach (Type t in new[] { typeof(Plugin), typeof(FateBoundController) })
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(null, null);
            UI_Notifications.Shown.Clear();
            PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = false;
            PhotonNetwork.DeliverQueued();
            MapHandler.CurrentSegmentNumber = 0;
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(Root, "config"));
                File.WriteAllText(ConfigPath, config);
            }
            Host = GameHost.Start(Root);
        }

        public string ConfigPath => Path.Combine(Root, "config", Plugin.Guid + ".cfg");
        public string ConfigText => File.ReadAllText(ConfigPath);

        public Character Join(float x, float y, float z) => Host.Join(new Vector3(x, y, z));
        public void Run(int frames) => Host.Run(frames);

        public bool Noticed(string part) => UI_Notifications.Shown.Any(n => n.Contains(part));

        public void Dispose()
        {
            Engine.Reset();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
