// Stand-in for Risk of Rain 2 (the RoR2 assembly): a run with its players, artifacts and orbs, and
// its stages, raising the events the game raises at their start and end.
using System;
using System.Collections.Generic;
using RoR2.Orbs;
using UnityEngine;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        public static Run instance;
        public static Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        public readonly List<CharacterMaster> players = new List<CharacterMaster>();

        void Awake()
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
            gameObject.AddComponent<RunArtifactManager>();
            gameObject.AddComponent<OrbManager>();
            onRunStartGlobal?.Invoke(this);
        }

        void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            foreach (var player in players) Destroy(player.gameObject);
            UnityEngine.Object.UnloadScene();
            instance = null;
        }

        // Stand-in only: a player joins, with a body on the current stage.
        public CharacterMaster AddPlayer(string name)
        {
            var go = new GameObject(name);
            DontDestroyOnLoad(go);
            var master = go.AddComponent<CharacterMaster>();
            go.AddComponent<PlayerCharacterMasterController>();
            players.Add(master);
            if (Stage.instance) master.SpawnBody(new Vector3(players.Count * 2, 0, 0));
            return master;
        }

        // Stand-in only: the current stage ends, the next scene loads and the players spawn there.
        public void AdvanceStage()
        {
            if (Stage.instance)
            {
                Stage.onServerStageComplete?.Invoke(Stage.instance);
                SceneExitController.onFinishExit?.Invoke(Stage.instance.gameObject.AddComponent<SceneExitController>());
                UnityEngine.Object.UnloadScene();
            }
            new GameObject("Stage").AddComponent<Stage>();
            for (var i = 0; i < players.Count; i++)
                if (players[i]) players[i].SpawnBody(new Vector3(i * 2 + 2, 0, 0));
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance;
        public static Action<Stage> onServerStageBegin, onServerStageComplete;

        void Awake()
        {
            instance = this;
            onServerStageBegin?.Invoke(this);
        }
    }

    public class SceneExitController : MonoBehaviour
    {
        public static Action<SceneExitController> onFinishExit;
    }
}
