using NAudio.Midi;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// One test a job, through the example's scenes, on songs written here; the game starts 1 s after the scene opens.
public class GameTests
{
    // Opens the menu and clicks Play; each note is (track, tick, MIDI note number), ended by a NoteOn of velocity 0;
    // tracks 1 and 2 are loaded.
    static Example Play(float[] switchTimes, params (int track, long tick, int note)[] notes)
    {
        var song = new MidiEventCollection(1, 480);
        foreach (var (track, tick, note) in notes)
        {
            var on = new NoteOnEvent(tick, 1, note, 100, 60);
            song.AddEvent(on, track);
            song.AddEvent(new NoteOnEvent(tick + 60, 1, note, 0, 0), track);
        }
        for (int track = 0; track < 3; track++)
            song.AddEvent(new MetaEvent(MetaEventType.EndTrack, 0, 99999), track);
        var file = new MemoryStream();
        MidiFile.Export(file, song);
        var example = new Example(file.ToArray(), [1, 2], switchTimes);
        SceneManager.LoadScene("Menu");
        example.menu.OnPlayButton();
        return example;
    }

    static string[] Colours(Example example) => example.Notes.Select(Example.ColourName).ToArray();

    [Fact]
    public void PlayOpensTheGame()
    {
        var example = Play([9], (1, 720, 60));
        Assert.DoesNotContain(example.menu.gameObject, Engine.Objects);
        example.Run(0.1f);
        Assert.Single(example.Notes);
    }

    // Note 12, below MIDI 21, wraps into the names as C.
    [Fact]
    public void SongLoadsOneNotePerNoteOn()
    {
        var example = Play([9], (1, 720, 57), (1, 1440, 12), (1, 2160, 64), (2, 69120 + 480, 67));
        example.Run(0.1f);
        var placed = example.Notes.Select(n => n.GetComponent<RectTransform>()).Select(t => (t.anchoredPosition.x, t.localEulerAngles.z));
        Assert.Equal([(200f, 0f), (400f, 180f), (600f, 90f), (19700f, 270f)], placed);
    }

    [Fact]
    public void AudioStartsAfterOneSecondAndTheTrackScrolls()
    {
        var example = Play([9], (1, 720, 60));
        var field = typeof(Game).GetField("gameTime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        field.SetValue(example.game, 5f);
        example.Run(0.99f);
        Assert.Empty(example.source.started);
        example.Run(1.1f);
        Assert.Equal((example.source.clip, 5f), Assert.Single(example.source.started));
        example.Run(2);
        var gameTime = (float)field.GetValue(example.game);
        Assert.InRange(gameTime, 5.9f, 6);
        Assert.Equal(-(200 * gameTime) - 533, example.noteParent.anchoredPosition.x, 3);
    }

    [Fact]
    public void RightKeyHitsTheNote()
    {
        var example = Play([9], (1, 720, 57), (1, 1440, 67));
        example.Run(4, (2, KeyCode.RightArrow), (3, KeyCode.DownArrow));
        Assert.Equal(["handled", "handled"], Colours(example));
    }

    // A wrong key fails the note, none within 0.175 s misses it, a press over 0.2 s early is ignored; a press in
    // the frame that ends a note's window judges it once.
    [Fact]
    public void JudgingRules()
    {
        var example = Play([9], (1, 720, 57), (1, 1440, 57), (1, 2160, 57));
        example.Run(5, (2, KeyCode.LeftArrow), (3.5f, KeyCode.LeftArrow), (4.1f, KeyCode.RightArrow));
        Assert.Equal(["failed", "missed", "handled"], Colours(example));
        example = Play([9], (1, 720, 57), (1, 1440, 57));
        example.Run(2);
        Engine.Frame(0.3f, KeyCode.RightArrow);
        example.Run(3, (2.7f, KeyCode.RightArrow));
        Assert.Equal(["handled", "handled"], Colours(example));
    }

    [Fact]
    public void LevelsSwitchAndTheGameEndsWithTheScore()
    {
        var example = Play([2, 3, 4], (1, 720, 57), (1, 1080, 57));
        example.Run(3.5f, (2, KeyCode.RightArrow));
        Assert.Equal([false, true, false], example.levels.Select(l => l.activeSelf));
        example.Run(9);
        Assert.Equal([false, false, true], example.levels.Select(l => l.activeSelf));
        Assert.True(example.gameOverUI.activeSelf);
        Assert.Equal(0.5f, example.scoreSlider.value);
    }

    [Fact]
    public void ExitOpensTheMenu()
    {
        var example = Play([1]);
        example.Run(3);
        // No note was judged: the score is 0.
        Assert.Equal(0, example.scoreSlider.value);
        var game = example.game.gameObject;
        example.game.OnExitBtn();
        Assert.DoesNotContain(game, Engine.Objects);
        Assert.Contains(example.menu.gameObject, Engine.Objects);
    }
}
