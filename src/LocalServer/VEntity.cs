/*
 * Defines the record of one pending table action: table, action type, key, value and a fixed
 * length. BEntityAntecedent applies that record through BoxData.MasterAction.
 */
using System;
using System.Text; using lanlaNix.LocalServer.Replication;

namespace lanlaNix.LocalServer
{
    public class VEntity<K, V> where K : class where V : class
    {
        public String TableName;
        public ActionType ActionType;
        public K Key;
        public V Value;
        public int Length;
    }

    public class BEntityAntecedent<V> : VEntity<object, V>, IBEntityAntecedent where V : class
    {
        /// <summary>
        /// Passes itself and the box to BoxData.MasterAction and returns its result.
        /// </summary>
        public bool Run(ILocalBox box)
        {
            return BoxData.MasterAction<V>(this, box);
        }
    }
}
