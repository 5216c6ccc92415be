// Stand-in for Unity (UnityEngine.Events): UnityEvent and UnityAction with run-time listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events {
    public delegate void UnityAction();

    public abstract partial class UnityEventBase {
        /// <summary>
        /// Always 0 here; Unity counts listeners set up in the Inspector.
        /// </summary>
        public int GetPersistentEventCount() => 0;
        public Object GetPersistentTarget(int index) => null;
        public string GetPersistentMethodName(int index) => "";
    }

    public partial class UnityEvent : UnityEventBase {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }
}
