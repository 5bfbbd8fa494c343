// The host's part, which Unity plays: builds the scenes as their files would, runs frames, prints what would show.
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Plays Unity's part for the game's scripts. The constructor registers builders for the Menu and
/// Game scenes, which create the objects and fill the serialized fields those scenes would hold.
/// Run steps Engine one fixed frame at a time, feeding each frame its key presses and printing
/// audio starts, newly shown levels and the game over. Main chains it for the command line: load
/// Menu, press Play, run, print each note and exit.
/// </summary>
public class Example
{
    /// <summary>
    /// Fixed frame length, so 60 frames make one second on both this clock and the engine's.
    /// </summary>
    const float FrameTime = 1 / 60f;
    public static readonly Color Handled = new(0, 1, 0, 1), Failed = new(1, 0, 0, 1), Missed = new(0.5f, 0.5f, 0.5f, 1);

    public Menu menu;
    public Game game;
    public RectTransform noteParent;
    public AudioSource source;
    public GameObject gameOverUI;
    public Slider scoreSlider;
    public GameObject[] levels;
    // Seconds since the Game scene opened, and the level shown.
    public float time;
    int level;

    public Example(byte[] midi, int[] tracks, float[] switchTimes)
    {
        Engine.Scenes["Menu"] = () =>
        {
            Console.WriteLine("scene Menu loaded");
            menu = new GameObject().AddComponent<Menu>();
        };
        Engine.Scenes["Game"] = () =>
        {
            Console.WriteLine("scene Game loaded");
            // Each build of Game restarts the clock and the reported level from zero.
            time = level = 0;
            noteParent = new GameObject().AddComponent<RectTransform>();
            var prefab = new GameObject();
            prefab.AddComponent<RectTransform>();
            var note = prefab.AddComponent<Note>();
            // The prefab's Note gets the three colours that ColourName later maps back to names.
            Set(note, ("image", prefab.AddComponent<Image>()), ("handledColor", Handled), ("missedColor", Missed), ("failedColor", Failed));
            source = new GameObject().AddComponent<AudioSource>();
            source.clip = new AudioClip();
            gameOverUI = new GameObject();
            gameOverUI.SetActive(false);
            scoreSlider = new GameObject().AddComponent<Slider>();
            // One level object per switch time; only the first starts shown.
            levels = switchTimes.Select(t => new GameObject()).ToArray();
            foreach (var l in levels.Skip(1))
                l.SetActive(false);
            game = new GameObject().AddComponent<Game>();
            Set(game, ("midiFile", new TextAsset(midi)), ("tracksToLoad", tracks), ("noteParent", noteParent), ("notePrefab", note), ("source", source),
                ("levels", levels), ("levelSwitchTime", switchTimes), ("gameOverUI", gameOverUI), ("scoreSlider", scoreSlider));
        };
    }

    // Sets serialized fields as loading the scene would.
    static void Set(object o, params (string name, object value)[] fields)
    {
        // Each name must be a non-public instance field declared on the object's own type, since
        // GetField looks for nothing else.
        foreach (var (name, value) in fields)
            o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, value);
    }

    // Runs frames, each key pressed in the frame of its second, until the given second or the game over.
    public void Run(float until, params (float at, KeyCode key)[] presses)
    {
        while (time < until && !gameOverUI.activeSelf)
        {
            time += FrameTime;
            // A press goes to the frame whose window (time − 1/60, time] holds it, so a press at 2
            // s lands in the first frame whose time reaches 2.
            var keys = presses.Where(p => p.at <= time && p.at > time - FrameTime).Select(p => p.key).ToArray();
            foreach (var key in keys)
                Say($"key {key}");
            // Comparing the count before and after the frame reports only the Play calls made
            // during it.
            int played = source.started.Count;
            Engine.Frame(FrameTime, keys);
            if (source.started.Count > played)
                Say($"audio started from {source.started[^1].time}s");
            // FindIndex gives -1 when no level is active, and only an index above the last
            // reported one is printed.
            if (Array.FindIndex(levels, l => l.activeSelf) is var shown && shown > level)
                Say($"level {level = shown} shown");
            if (gameOverUI.activeSelf)
                Say($"game over, score {scoreSlider.value}");
        }
    }

    void Say(string what) { Console.WriteLine($"{time:0.00}s: {what}"); }

    /// <summary>
    /// Objects without a Note give null, which does not match a set note parent.
    /// </summary>
    public IEnumerable<Note> Notes => Engine.Objects.Select(o => o.GetComponent<Note>()).Where(n => n?.GetComponent<RectTransform>().parent == noteParent);

    public static string ColourName(Note note)
    {
        var c = note.GetComponent<Image>().color;
        return c == Handled ? "handled" : c == Failed ? "failed" : c == Missed ? "missed" : "none";
    }

    public static int Main(string[] args)
    {
        try
        {
            var example = new Example(File.ReadAllBytes(args[0]), args[1].Split(',').Select(int.Parse).ToArray(), args[2].Split(',').Select(float.Parse).ToArray());
            // Each extra argument "second:Direction" becomes a press, so "2:Right" is RightArrow
            // at 2 s.
            var presses = args.Skip(3).Select(a => a.Split(':')).Select(p => (float.Parse(p[0]), Enum.Parse<KeyCode>(p[1] + "Arrow"))).ToArray();
            SceneManager.LoadScene("Menu");
            example.menu.OnPlayButton();
            // With an infinite limit the loop ends only when the game-over object becomes active.
            example.Run(float.PositiveInfinity, presses);
            foreach (var note in example.Notes)
            {
                var t = note.GetComponent<RectTransform>();
                Console.WriteLine($"note x {t.anchoredPosition.x} angle {t.localEulerAngles.z} {ColourName(note)}");
            }
            example.game.OnExitBtn();
            return 0;
        }
        catch (Exception e)
        {
            // Any failure, such as missing or unparsable arguments, prints the innermost message
            // and the usage, then exits with 1.
            Console.Error.WriteLine(e.GetBaseException().Message);
            Console.Error.WriteLine("usage: dotnet run --project example -- song.mid tracks switch-seconds [second:Right|Left|Up|Down ...]");
            return 1;
        }
    }
}
