/*
 * Serializable struct pairing an int component ID with a Unity Component; FormerlySerializedAs
 * lets data saved under the names viewID and view still load.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace Normal.Realtime {

    [System.Serializable]
    internal struct SerializableComponentIDPair {
        [SerializeField, FormerlySerializedAs("viewID")] public int componentID;
        [SerializeField, FormerlySerializedAs("view")] public Component component;

        public SerializableComponentIDPair(int componentID, Component component) {
            this.componentID = componentID;
            this.component = component;
        }
    }

}
