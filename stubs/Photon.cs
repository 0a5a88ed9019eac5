// Stand-in for Photon PUN (Photon.Pun), not the real networking library. There is no network:
// an RPC to All runs at once in this process, and one to Others is printed and queued, so that the
// host can deliver it back into this process as if it came from the room's host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public static class PhotonNetwork
    {
        static readonly List<(PhotonView view, string method, object[] args)> queued = new List<(PhotonView, string, object[])>();

        // Set by the host.
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }

        /// <summary>Not PUN's: how many RPCs sent to others wait to be delivered.</summary>
        public static int QueuedCount => queued.Count;

        /// <summary>Not PUN's: runs the queued RPCs sent to others here, as if the room's host sent them.</summary>
        public static int DeliverQueued()
        {
            var batch = queued.ToArray();
            queued.Clear();
            foreach (var q in batch)
            {
                Console.WriteLine("[PUN] delivered " + q.method + " to this client");
                q.view.Invoke(q.method, q.args);
            }
            return batch.Length;
        }

        internal static void Queue(PhotonView view, string method, object[] args) => queued.Add((view, method, args));
    }

    public class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr { get; set; }
        public bool IsMine { get; set; }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.All)
            {
                Invoke(methodName, parameters);
                return;
            }
            Console.WriteLine("[PUN] RPC " + methodName + " from actor " + OwnerActorNr + " to " + target + " (queued: no other client in this process)");
            PhotonNetwork.Queue(this, methodName, parameters);
        }

        // Every [PunRPC] method of that name on this view's GameObject.
        internal void Invoke(string methodName, object[] args)
        {
            foreach (MonoBehaviour m in gameObject.GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo mi in m.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (mi.Name == methodName && mi.GetCustomAttribute<PunRPC>() != null && mi.GetParameters().Length == args.Length)
                        mi.Invoke(m, args);
                }
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
