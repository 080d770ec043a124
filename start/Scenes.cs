/*
 * Builds the character prefab, two scenery props and both scenes in code and registers them by
 * name. Register runs once; each scene builder then runs whenever its scene loads and first clears
 * Named, so Named and BuiltAt describe only the current scene. Obj records objects there for the
 * state report, while Btn and Child don't, so buttons and prefab parts never appear in Named.
 * Settings from the command line are read when a scene is built, not when it is registered.
 */
using System;
using System.Collections.Generic;
using Normal.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The game's two scenes and its prefabs, built in code from the first commit's components and
/// wired as the Unity inspector would have wired them.
/// </summary>
static class Scenes
{
    /// <summary>
    /// MatcherURL stays null unless --matcher is given; both are read each time ObnoroTest is
    /// built.
    /// </summary>
    public static string MatcherURL, AppKey = "start";
    public static bool Presenter;

    /// <summary>
    /// The loaded scene's objects by name (inactive ones too; the first of a name wins), and where
    /// each was built, for the state report.
    /// </summary>
    public static readonly Dictionary<string, GameObject> Named = new Dictionary<string, GameObject>();
    /// <summary>
    /// World position right after creation; Named.Clear leaves it, so a stale entry stays until the
    /// same name is recorded again.
    /// </summary>
    public static readonly Dictionary<string, Vector3> BuiltAt = new Dictionary<string, Vector3>();

    public static void Register()
    {
        GameObject[] scenery;
        // Objects made inside this block are the prefab and the two scenery props, kept apart from
        // the scenes.
        using (Engine.BuildingAsset())
        {
            Resources.Register("Character", BuildCharacter());
            scenery = new[] { Obj("Tree"), Obj("Rock") };
            foreach (var prop in scenery) prop.AddComponent<MeshRenderer>();
        }
        // Obj put Tree and Rock into Named; clearing keeps those prop prefabs out of any scene's
        // report.
        Named.Clear();
        SceneManager.Register("MainMenu", BuildMainMenu);
        // The lambda captures the prop array, so every load of ObnoroTest reuses the same two
        // props.
        SceneManager.Register("ObnoroTest", () => BuildObnoroTest(scenery));
    }

    static GameObject Obj(string name, Transform parent = null, float x = 0, float y = 0, float z = 0)
    {
        var go = new GameObject(name);
        // Parenting first and then setting localPosition makes x, y, z relative to the parent; the
        // position recorded in BuiltAt is taken after both, so it is in world space.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(x, y, z);
        // TryAdd keeps the first of a name, so of the four Blocker walls only the first is in
        // Named.
        if (Named.TryAdd(name, go)) BuiltAt[name] = go.transform.position;
        return go;
    }

    static Button Btn(string name, Transform parent, Action onClick)
    {
        // A plain GameObject rather than Obj, so buttons are found by the click command's search,
        // not through Named.
        var button = new GameObject(name).AddComponent<Button>();
        button.transform.SetParent(parent, false);
        // A null action leaves the button without a listener here; the component it is handed to
        // holds the reference.
        if (onClick != null) button.onClick.AddListener(onClick);
        return button;
    }

    static void BuildMainMenu()
    {
        // Empties Named so objects from the other scene don't linger in the report.
        Named.Clear();
        // The MainCamera tag is what Camera.main looks for.
        Obj("Main Camera").AddComponent<Camera>().tag = "MainCamera";
        var canvas = Obj("Canvas").transform;
        var navigation = canvas.gameObject.AddComponent<MenuNavigation>();
        navigation.MainMenu = Obj("MainMenu", canvas);
        navigation.Hint = Obj("Hint", canvas);
        // These names are the ones the click command takes.
        Btn("Start", navigation.MainMenu.transform, navigation.StartGame);
        Btn("Hint", navigation.MainMenu.transform, navigation.ShowHint);
        Btn("Back", navigation.Hint.transform, navigation.ShowMenu);
    }

    static void BuildObnoroTest(GameObject[] scenery)
    {
        Named.Clear();
        var camera = Obj("Main Camera", null, 0, 30, -30);
        camera.tag = "MainCamera";
        camera.transform.rotation = Quaternion.Euler(45, 0, 0); // looks down at the terrain's centre
        var mainCamera = camera.AddComponent<Camera>();

        // 20 apart, facing each other, and 10 from the origin where a new Character appears, so no one
        // meets (within 6) before being placed.
        var spawnPoints = Obj("SpawnPoints").AddComponent<SpawnPoints>();
        spawnPoints.SpawnPoint1 = Obj("SpawnPoint1", spawnPoints.transform, -10, 0, 0).transform;
        spawnPoints.SpawnPoint1.rotation = Quaternion.Euler(0, 90, 0);
        spawnPoints.SpawnPoint2 = Obj("SpawnPoint2", spawnPoints.transform, 10, 0, 0).transform;
        spawnPoints.SpawnPoint2.rotation = Quaternion.Euler(0, -90, 0);

        var gameStateObject = Obj("GameState");
        // A fixed scene view ID, so every client's copy of the scene gives this object the same
        // value.
        gameStateObject.AddComponent<RealtimeView>().sceneViewID = 1;
        var gameState = gameStateObject.AddComponent<GameStateComponent>();

        var realtimeObject = Obj("Realtime");
        var realtime = realtimeObject.AddComponent<Realtime>();
        // Copied at build time; changing the Scenes fields later does not reach this instance.
        realtime.matcherURL = MatcherURL;
        realtime.appKey = AppKey;
        var manager = realtimeObject.AddComponent<CharacterManager>();
        manager.MainCamera = mainCamera;
        manager.GameStateComponent = gameState;
        manager.SpawnPoint1 = spawnPoints.SpawnPoint1;
        manager.SpawnPoint2 = spawnPoints.SpawnPoint2;

        var canvas = Obj("Canvas").transform;
        var endGameUI = Obj("EndGameUI", canvas);
        endGameUI.AddComponent<EndMenu>().ExitButton = Btn("ExitButton", endGameUI.transform, null);
        // Starts hidden; the ConnectForm starts shown and the Connecting spinner hidden.
        endGameUI.SetActive(false);
        manager.EndGameUI = endGameUI;

        var connectMenu = Obj("ConnectMenu", canvas).AddComponent<ConnectMenu>();
        connectMenu.ConnectForm = Obj("ConnectForm", connectMenu.transform);
        connectMenu.RoomNameInputField = Obj("RoomNameInputField", connectMenu.ConnectForm.transform).AddComponent<TMP_InputField>();
        connectMenu.ConnectButton = Btn("ConnectButton", connectMenu.ConnectForm.transform, null);
        connectMenu.Connecting = Obj("Connecting", connectMenu.transform); // the spinner
        connectMenu.Connecting.SetActive(false);
        connectMenu.Realtime = realtime;

        // Walls round the terrain's edge; their renderers are for debugging only.
        var blockers = Obj("BlockersToggle").AddComponent<Blockers>();
        blockers.BlockersParent = Obj("Blockers").transform;
        // Walls 50 from the centre, 4 tall with their centre at y 2; those on the x sides (x != 0)
        // run 100 along z, the others 100 along x.
        foreach (var (x, z) in new[] { (-50f, 0f), (50f, 0f), (0f, -50f), (0f, 50f) })
        {
            var wall = Obj("Blocker", blockers.BlockersParent, x, 2, z);
            wall.AddComponent<BoxCollider>().size = x != 0 ? new Vector3(1, 4, 100) : new Vector3(100, 4, 1);
            wall.AddComponent<MeshRenderer>();
        }
        Btn("ToggleBlockers", canvas, blockers.ToggleCollidersVisibility);

        // Placed at -50 with size 100, it spans -50 to 50 on x and z, the same square the walls
        // enclose.
        var terrain = Obj("Terrain", null, -50, 0, -50);
        terrain.AddComponent<TerrainCollider>().size = new Vector3(100, 0, 100);
        var instantiator = terrain.AddComponent<PrefabInstantiator>();
        instantiator.Prefabs = scenery;
        instantiator.ChanceToSpawn = 0.5f;
        instantiator.Range = 10;
        instantiator.ScaleModRange = new Vector2(0.5f, 1.5f);
        instantiator.NumberOfObjectsToInstantiate = 20;
        // The state report counts this object's children as the scenery.
        instantiator.Parent = Obj("Scenery").transform;

        // Both start at height 5 and z 20, mirrored on x, with speeds of opposite sign.
        foreach (var (name, x, speed) in new[] { ("Moon1", 20f, 45f), ("Moon2", -20f, -30f) })
        {
            var rotator = Obj(name, null, x, 5, 20).AddComponent<CircularRotator>();
            rotator.CenterDistance = 3;
            rotator.RotationSpeed = speed;
        }

        var lookAt = Obj("LookAt").AddComponent<LookAt>();
        // The state report measures how far each statue's forward is off the direction to this
        // Monument.
        lookAt.ObjectToLookAt = Obj("Monument", null, 0, 0, 30).transform;
        lookAt.ObjectsToOrient = new[] { Obj("Statue1", null, -15, 0, 20).transform, Obj("Statue2", null, 15, 0, 20).transform };

        var splitScreen = Obj("SplitScreen").AddComponent<SplitScreen>();
        splitScreen.PresentModeUI = Obj("PresentModeUI", canvas);
        splitScreen.PresentModeUI.SetActive(false);
        // Copied from --presenter when the scene is built.
        splitScreen.EnablePresenterMode = Presenter;
    }

    static GameObject BuildCharacter()
    {
        // Made with new GameObject and Child rather than Obj, so no part of the prefab enters
        // Named.
        var root = new GameObject("Character");
        var body = root.AddComponent<Rigidbody>();
        // Physics may move the body but not turn it.
        body.constraints = RigidbodyConstraints.FreezeRotation;
        body.drag = 2; // the stand-in has no ground friction; this stops a character left sliding
        root.AddComponent<RealtimeView>();
        // A player's body rests between moves; it must stay its owner's while asleep.
        root.AddComponent<RealtimeTransform>().maintainOwnershipWhileSleeping = true;
        var character = root.AddComponent<Character>();
        character.MovementSpeed = 5;
        character.TargetMovementLerpSpeed = 10;
        character.LookAroundSpeed = 2;

        // The head gets its own RealtimeTransform, separate from the root's, as does
        // ModelTransform below.
        character.Head = Child("Head", root.transform, 0, 1.7f, 0);
        character.Head.gameObject.AddComponent<RealtimeTransform>();
        character.FirstPersonView = Child("FirstPersonView", character.Head, 0, 0, 0.2f);
        // 15 above the root and pitched 90 degrees, so it looks straight down.
        character.TopDownView = Child("TopDownView", root.transform, 0, 15, 0);
        character.TopDownView.localRotation = Quaternion.Euler(90, 0, 0);
        // At head height but parented to the root rather than the Head, so the head's turns don't
        // move it.
        character.Camera = Child("Camera", root.transform, 0, 1.7f, 0);
        character.Camera.gameObject.AddComponent<Camera>();
        character.ModelTransform = Child("ModelTransform", root.transform, 0, 0, 0);
        character.ModelTransform.gameObject.AddComponent<RealtimeTransform>();
        Child("Body", character.ModelTransform, 0, 1, 0).gameObject.AddComponent<MeshRenderer>();
        return root;
    }

    static Transform Child(string name, Transform parent, float x, float y, float z)
    {
        // Like Obj but with nothing recorded in Named or BuiltAt.
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = new Vector3(x, y, z);
        return t;
    }
}
