/*
 * Builds a small game scene for one test: the ObjectDB, ZNetScene and ZoneSystem components, item
 * and chest prefabs, and a local player. Every object it creates, registers or tracks goes into
 * one list, and Dispose destroys that list in reverse order and clears ZDOMan.instance. Item and
 * Chest cache prefabs by name, so repeated calls within one world reuse the same prefab and its
 * registrations.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HeimToolz.Tests
{
    /// <summary>
    /// The game world one test builds with the stand-ins: the game's singletons, item prefabs, a local player and
    /// chests. Dispose destroys everything it made, so the next test starts from an empty scene.
    /// </summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// Everything the world owns; Dispose destroys each entry.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// One name-to-prefab cache shared by Item, Chest and Register.
        /// </summary>
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        public readonly ObjectDB Db;
        public readonly ZNetScene Scene;
        public readonly ZoneSystem Zone;

        public World()
        {
            // The new ZDOMan is not stored here; Dispose later sets ZDOMan.instance to null.
            new ZDOMan();
            Db = Make("_ObjectDB").AddComponent<ObjectDB>();
            Scene = Make("_ZNetScene").AddComponent<ZNetScene>();
            Zone = Make("_ZoneSystem").AddComponent<ZoneSystem>();
        }

        public GameObject Make(string name, Vector3 position = default(Vector3))
        {
            var go = new GameObject(name);
            go.transform.position = position;
            _made.Add(go);
            return go;
        }

        public T Track<T>(T obj) where T : UnityEngine.Object
        {
            // Accepts a GameObject or a Component, whose GameObject is tracked; any other Object
            // type is returned untracked.
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null) _made.Add(go);
            return obj;
        }

        /// <summary>An item prefab known to ObjectDB and ZNetScene, made once per world.</summary>
        public ItemDrop Item(string prefabName, string sharedName = null, int maxStack = 50)
        {
            GameObject prefab;
            if (!_prefabs.TryGetValue(prefabName, out prefab))
            {
                // Without a shared name, "Wood" becomes "$item_wood".
                prefab = ItemDrop.CreatePrefab(prefabName, sharedName ?? "$item_" + prefabName.ToLowerInvariant(), maxStack).gameObject;
                Register(prefab);
                Db.m_items.Add(prefab);
                // The lookups are rebuilt after the list changes, so the new item can be found by
                // name.
                Db.UpdateRegisters();
            }
            return prefab.GetComponent<ItemDrop>();
        }

        /// <summary>A network prefab known to ZNetScene.</summary>
        public GameObject Register(GameObject prefab)
        {
            _prefabs[prefab.name] = prefab;
            _made.Add(prefab);
            Scene.m_prefabs.Add(prefab);
            // Keyed by the name's stable hash; assigning through the indexer overwrites an entry
            // of the same name instead of throwing.
            Scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            return prefab;
        }

        public Player Player(Vector3 position = default(Vector3), long id = 42L)
        {
            Player player = Make("Player", position).AddComponent<Player>();
            // The default id 42 matches Chest's default creator, so chests belong to this player
            // unless told otherwise.
            player.SetPlayerID(id, "Tester");
            player.SetLocalPlayer();
            return player;
        }

        /// <summary>A placed chest (prefab piece_chest_wood unless named) built by the given player id, filled.</summary>
        public Container Chest(Vector3 position, string prefabName = "piece_chest_wood", long creator = 42L, params (string item, int count)[] contents)
        {
            GameObject prefab;
            if (!_prefabs.TryGetValue(prefabName, out prefab))
            {
                prefab = GameObject.CreatePrefab(prefabName);
                prefab.AddComponent<ZNetView>();
                prefab.AddComponent<Piece>().m_name = "$piece_chest";
                Container container = prefab.AddComponent<Container>();
                // A 5 × 2 chest holds 10 slots.
                container.m_width = 5;
                container.m_height = 2;
                Register(prefab);
            }
            // The instance is tracked here, while Register tracks the prefab.
            GameObject chest = Track(UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity));
            chest.GetComponent<Piece>().SetCreator(creator);
            Container result = chest.GetComponent<Container>();
            // Each entry creates its item prefab if needed and adds count items.
            foreach (var (item, count) in contents) result.GetInventory().AddItem(Item(item).gameObject, count);
            return result;
        }

        public void Dispose()
        {
            // Destroys the newest objects first.
            for (int i = _made.Count - 1; i >= 0; i--)
                if (_made[i] != null) UnityEngine.Object.Destroy(_made[i]);
            ZDOMan.instance = null;
        }
    }
}
