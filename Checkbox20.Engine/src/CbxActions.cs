/*
 * Stores the engine's recorded actions in order and converts a range of them to and from one
 * key-value string, where the list of per-action strings sits under the key "actions"; CbxEngine
 * uses it both as the persisted protocol and as the queue it replays.
 */
using System.Collections.Generic;
using Syvetra.Tools;

namespace Checkbox20.Engine
{
    /// <summary>
    /// collection to save user-actions from engine to create the protocol out of (persistent!!)
    /// </summary>
    internal class CbxActions : List<TroopActionEventArgs>
    {
        #region ---> Private Constants ---
        private const char KeyValStrSepChar = '%';
        private const char KeyValStrRelationChar = '&';
        #endregion

        public CbxActions()
        {
        }

        /// <summary>
        /// Serializes actions from startIndex to the end; a startIndex equal to Count yields an
        /// empty list, so a caller can pass the count it last saved to get only newer actions.
        /// </summary>
        public string GetActions(int startIndex = 0)
        {
            var kvstr = new TTKeyValueStr();
            List<TTKeyValueStr> kvstrList = [];
            for (var i = startIndex; i < Count; i++)
            {
                kvstrList.Add(this[i].ToKeyValueStr());
            }
            kvstr.Add("actions", (IEnumerable<TTKeyValueStr>)kvstrList);
            return kvstr.ToString();
        }
        /// <summary>
        /// Appends parsed actions after the existing ones without replaying them; a string lacking
        /// the "actions" key adds nothing.
        /// </summary>
        public void AddActions(string rawKvStr)
        {
            var kvstr = new TTKeyValueStr(rawKvStr);
            if (kvstr != null && kvstr.ContainsKey("actions"))
            {
                foreach (TTKeyValueStr subkvstr in (TTKeyValueStr[])kvstr["actions"])
                {
                    Add(TroopActionEventArgs.FromKeyValueStr(subkvstr.ToString()));
                }
            }
        }
        public void AddAction(TroopActionEventArgs action)
        {
            Add(action);
        }
    }
}
