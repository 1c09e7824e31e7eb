// Host-control API (not part of the game): starts the game's systems, network, prefabs and interface, as loading a world does.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static class GameSystems
    {
        // Run once the world's prefabs and items are built, after the plug-ins are loaded (the game loads worlds after its mods).
        public static void Boot(IEnumerable<GameObject> prefabs, IEnumerable<GameObject> items, GameObject raven)
        {
            GameObject main = new GameObject("_GameMain");
            main.SetActive(false);
            main.AddComponent<ZNet>();
            main.AddComponent<Game>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<ObjectDB>().m_items.AddRange(items);
            main.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
            main.AddComponent<Tutorial>().m_ravenPrefab = raven;
            main.SetActive(true);
            GameObject gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            gui.AddComponent<Console>();
            gui.AddComponent<Chat>();
            gui.AddComponent<TextInput>();
            gui.AddComponent<MessageHud>();
            gui.AddComponent<Menu>();
            gui.AddComponent<Minimap>();
            gui.AddComponent<Hud>();
            new GameObject("_GameCamera", typeof(Camera)) { tag = "MainCamera" }.AddComponent<GameCamera>();
        }
    }
}
