/*
 * Reads a MIDI asset into a list of timed rhythm events and judges arrow-key presses against them
 * as the song plays. ParseSongData turns each note-on of the chosen tracks into a RhythmEvent with
 * a note object placed along a scrolling strip. Play starts the audio after a one-second delay and
 * enables Update. Each frame Update advances gameTime, scrolls the strip, switches level objects
 * and judges only the event at nextEvent in list order. When the last switch time passes, the
 * score slider shows the share of successes.
 */
using NAudio.Midi;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class Game : MonoBehaviour
{
    /// <summary>
    /// Index order matters: ParseSongData maps MIDI note numbers onto these indices and groups them
    /// in threes into keys.
    /// </summary>
    public enum Note { A, As, B, C, Cs, D, Ds, E, F, Fs, G, Gs}

    [SerializeField]
    private TextAsset midiFile;
    [SerializeField]
    private int[] tracksToLoad;
    [SerializeField]
    private RectTransform noteParent;
    [SerializeField]
    private global::Note notePrefab;
    [SerializeField]
    private float pixelsPerSecond = 200;

    /// <summary>
    /// One note-on event: its name, the arrow key 1-4 that matches it, its time in seconds on the
    /// gameTime clock, and its on-screen note.
    /// </summary>
    private class RhythmEvent
    {
        public readonly Note note;
        public readonly int key;
        public readonly float time;
        public readonly global::Note instance;

        public bool handled;

        public RhythmEvent(Note note, int key, float time, global::Note instance)
        {
            this.note = note;
            this.key = key;
            this.time = time;
            this.instance = instance;
        }
    }

    private List<RhythmEvent> song = new List<RhythmEvent>(1000);

    /// <summary>
    /// Index into song of the first unjudged event; Update advances it on a miss and HandleKey on
    /// any judged press.
    /// </summary>
    private int nextEvent = 0;

    /// <summary>
    /// Serialized, so a start offset set here also becomes the audio start point in Play.
    /// </summary>
    [SerializeField]
    private float gameTime;

    [SerializeField]
    private AudioSource source;

    private int level = 0;
    [SerializeField]
    private GameObject[] levels;
    [SerializeField]
    private float[] levelSwitchTime;

    [SerializeField]
    private GameObject gameOverUI;
    [SerializeField]
    private Slider scoreSlider;

    public MidiFile midi;

    private int failCount, successCount;
    private bool isPlaying;

    private void Start()
    {
        ParseSongData();
        StartCoroutine(Play());
    }

    private void ParseSongData()
    {
        midi = new MidiFile(new MemoryStream(midiFile.bytes), true);
        float tempo = 90f;
        // With tempo 90, trackLength is 8640 / 90 = 96 and musicLength is 96 * 8 * 90 = 69120.
        float trackLength = 8640f / tempo;
        float musicLength = trackLength * 8 * tempo;

        for (int t = 0; t < tracksToLoad.Length; t++)
        {
            int i = tracksToLoad[t];

            foreach (MidiEvent e in midi.Events[i])
            {
                if (!MidiEvent.IsNoteOn(e))
                    continue;

                NoteOnEvent noteOn = (NoteOnEvent)e;
                int noteNumber = noteOn.NoteNumber;
                // MIDI note 21 maps to index 0 (A); each further semitone steps one name, wrapping
                // every 12, so note 60 gives (60+3)%12 = 3, C. Adding 3 rather than taking 21 keeps
                // numbers below 21 in range too.
                Note note = (Note)((noteNumber + 3) % 12);

                long absTime = e.AbsoluteTime;
                float time;
                // The last listed track uses its own timing: tick 69600 gives 96 + 480 / 480 + 1.5
                // = 98.5 s, while on other tracks tick 7200 gives 7200 / 720 = 10 s.
                if (t == tracksToLoad.Length - 1)
                    time = trackLength + (absTime - musicLength) / 480f + 1.5f;
                else
                    time = absTime / (tempo * 8);

                global::Note instance = Instantiate(notePrefab, noteParent);
                // Key groups the twelve note names in threes: indices 0-2 give key 1, 3-5 key 2,
                // 6-8 key 3, 9-11 key 4.
                var r = new RhythmEvent(note, (int)note / 3 + 1, time, instance);
                // The note's x is time * pixelsPerSecond (10 s at 200 gives 2000), and its
                // rotation shows the key's arrow.
                instance.SetNote(AngleFromKey(r.key), time * pixelsPerSecond);
                song.Add(r);
            }
        }
    }

    /// <summary>
    /// Key 1 (right arrow) gives 0°, 2 (left) 180°, 3 (up) 90°, and any other key 270°, matching
    /// Update's numbering.
    /// </summary>
    private float AngleFromKey(int key)
    {
        switch(key)
        {
            case 1:
                return 0f;
            case 2:
                return 180f;
            case 3:
                return 90f;
            default:
                return 270f;
        }
    }

    private IEnumerator Play()
    {
        yield return new WaitForSeconds(1f);

        // isPlaying is set only after the delay, so gameTime stays still until the audio starts
        // from it.
        source.time = gameTime;
        source.Play();

        isPlaying = true;
    }

    private void Update()
    {
        if(isPlaying)
        {
            gameTime += Time.deltaTime;

            // The strip moves left at the scale used to place notes, so each note reaches the same
            // screen spot when gameTime equals its time.
            float deltaPos = pixelsPerSecond * gameTime;
            noteParent.anchoredPosition = new Vector2(-deltaPos - 533, 0f);

            if (levelSwitchTime[level] < gameTime)
                NextLevel();

            int key = -1;

            // At most one key counts per frame; right arrow wins if several are pressed.
            if (Input.GetKeyDown(KeyCode.RightArrow))
                key = 1;
            else if (Input.GetKeyDown(KeyCode.LeftArrow))
                key = 2;
            else if (Input.GetKeyDown(KeyCode.UpArrow))
                key = 3;
            else if (Input.GetKeyDown(KeyCode.DownArrow))
                key = 4;

            RhythmEvent next = nextEvent < song.Count ? song[nextEvent] : null;

            // A press judges the next event; the miss check runs only in frames with no press.
            if (next != null && key != -1)
                HandleKey(key, next);

            // A note not judged by a key within 0.175 s after its time counts as a miss.
            else if (next != null && next.time + 0.175f < gameTime)
            {
                nextEvent++;
                failCount++;
                next.instance.Missed();
            }
        }       
    }

    private void HandleKey(int key, RhythmEvent next)
    {
        // A press more than 0.2 s early is ignored and leaves the event pending.
        if (next.time > gameTime + 0.2f)
            return;

        if (next.key != key)
        {
            failCount++;
            next.instance.Failed();
        }
        else
        {
            successCount++;
            next.instance.Handled();
        }

        nextEvent++;
    }

    private void NextLevel()
    {
        // Hides the current level object, except at the last index, then shows the next or ends
        // the game once every switch time has passed.
        if(level != levelSwitchTime.Length - 1)
            levels[level].SetActive(false);

        level++;
        if(level == levelSwitchTime.Length)
        {
            isPlaying = false;
            ShowGameOverUI();
        }
        else
            levels[level].SetActive(true);
    }

    private void ShowGameOverUI()
    {
        gameOverUI.SetActive(true);
        // If no note was judged, the score is 0.
        scoreSlider.value = (float)successCount / System.Math.Max(1, successCount + failCount);
    }

    public void OnExitBtn()
    {
        SceneManager.LoadScene("Menu");
    }

    /// <summary>
    /// Converts an absolute tick to a 1-based "measure:beat:tick" string; with 480 ticks per
    /// quarter and no signature, tick 2500 gives "2:2:100". Denominator is used as a power-of-two
    /// exponent.
    /// </summary>
    private string ToMBT(long eventTime, int ticksPerQuarterNote, TimeSignatureEvent timeSignature)
    {
        int numerator = (timeSignature == null ? 4 : timeSignature.Numerator);
        int ticksPerMeasure = (timeSignature == null ? ticksPerQuarterNote * 4 : timeSignature.Numerator * ticksPerQuarterNote * 4 / (1 << timeSignature.Denominator));
        int ticksPerBeat = ticksPerMeasure / numerator;

        long measure = 1 + eventTime / ticksPerMeasure;
        long beat = 1 + (eventTime % ticksPerMeasure) / ticksPerBeat;
        long ticks = eventTime % ticksPerBeat;

        return string.Format("{0}:{1}:{2}", measure, beat, ticks);
    }
}
