// Stand-in for Photon PUN (Photon.Pun), the game's networking library: every PhotonView in this process
// with the same ViewID stands for one client's copy of the object, and an RPC reaches each of them.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }

        /// <summary>Calls the named [PunRPC] method on the components of every view with this ViewID.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (PhotonView view in PlayerLoop.behaviours.OfType<PhotonView>().Where(v => v.ViewID == ViewID).ToArray())
            {
                foreach (Component component in view.gameObject.components.ToArray())
                {
                    MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (method != null && method.IsDefined(typeof(PunRPC))) method.Invoke(component, parameters);
                }
            }
        }
    }
}
