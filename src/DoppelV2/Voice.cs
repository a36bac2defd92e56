/*
 * Lets the player give spoken orders to their own bots. An outside listener process does the
 * hearing: a Python script running a Whisper model when its files are present, otherwise a
 * PowerShell script using the Windows speech recognizer. The listener reads words.txt for the
 * names and things to expect, and writes each phrase it accepts into the voice folder as a
 * cmd_*.txt file. Each frame, Update records where you point, names nearby people and your bots,
 * lists carriable things, then reads and deletes those order files. Heard picks the addressed bot,
 * and ActFor matches phrases in a fixed order, resolving "that" through the recorded pointing
 * before calling the bot's Voice* methods. SetUpFastVoice unpacks the Whisper runtime on a worker
 * thread and hands its result back to the game thread through the brainDone queue.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;

namespace DoppelV2
{
    /// <summary>
    /// Telling bots things out loud, with Windows' own recognizer or with Whisper (whichever is there).
    /// </summary>
    public static class Voice
    {
        /// <summary>The listener's process, once, at the start.</summary>
        static Process listener;

        /// <summary>What the listener's log last said it is using.</summary>
        static string modeSaid;

        /// <summary>Where the listener and the game talk through files.</summary>
        static string Folder => Path.Combine(Mod.Folder, "voice");

        /// <summary>The helper that hears, in Python with the Whisper model: used once it has been set up (the fast voice button).</summary>
        const string PyScript = @"import sys, os, time, ctypes, queue
import numpy as np
import sounddevice as sd
from faster_whisper import WhisperModel

args = dict(a.split('=', 1) for a in sys.argv[1:])
DIR = args['dir']
GAME = int(args['game'])
LOG = os.path.join(DIR, 'listener.log')

def say(m):
    with open(LOG, 'a', encoding='utf-8') as f:
        f.write(time.strftime('%H:%M:%S') + ' ' + m + '\n')

with open(os.path.join(DIR, 'listener.pid'), 'w') as f:
    f.write(str(os.getpid()))
k32 = ctypes.windll.kernel32

def alive(pid):
    h = k32.OpenProcess(0x1000, False, pid)
    if not h:
        return False
    code = ctypes.c_ulong()
    k32.GetExitCodeProcess(h, ctypes.byref(code))
    k32.CloseHandle(h)
    return code.value == 259

try:
    say('loading whisper')
    # On the graphics card (about 0.05 s an order, against 2.7 s on the CPU, 2026-10-29); with less of its memory
    # (int8_float16: about half) if the card is short of it; the CPU if there is no NVIDIA card.
    model = None
    for device, kind, mode in (('cuda', 'float16', 'graphics card'), ('cuda', 'int8_float16', 'graphics card, light mode (less video memory)'), ('cpu', 'int8', 'processor (no usable NVIDIA card: slower)')):
        try:
            if device == 'cpu':
                model = WhisperModel(args['model'], device='cpu', compute_type=kind, cpu_threads=int(args.get('threads', '4')))
            else:
                model = WhisperModel(args['model'], device=device, compute_type=kind)
            model.transcribe(np.zeros(16000, dtype=np.float32), language='en', beam_size=1)
            say('MODE: whisper on the ' + mode)
            break
        except Exception as e:
            say(device + ' ' + kind + ' not usable (' + str(e) + ')')
            model = None
    if model is None:
        raise Exception('no way to run it')
except Exception as e:
    say('whisper could not load: ' + str(e))
    sys.exit(1)

WORDS = os.path.join(DIR, 'words.txt')
stamp = None
prompt = ''

def words():
    global stamp, prompt
    try:
        t = os.path.getmtime(WORDS)
    except OSError:
        return
    if t == stamp:
        return
    stamp = t
    bots, names, props = [], [], []
    for l in open(WORDS, encoding='utf-8').read().split('\n'):
        if l.startswith('bot:'):
            bots.append(l[4:].title())
        elif l.startswith('name:'):
            names.append(l[5:].title())
        elif l.startswith('prop:'):
            props.append(l[5:])
    prompt = 'Orders to a bot: pick this up, take this gun, grab that, bring me that, throw me that, put it down, draw your gun, put it away, shoot that, reload, follow me, stand here, get in, drive to that, run over that, drive around the cone and come back, faster, slower, drive straight, stop, stand up, crouch, jump, get out. Names: ' + ', '.join(bots + names) + '. Things: ' + ', '.join(props[:60]) + '.'
    say('words: %d bots, %d others, %d things' % (len(bots), len(names), len(props)))

RATE = 16000
BLOCK = 480
q = queue.Queue()

def heard_sound(indata, frames, t, status):
    q.put(indata[:, 0].copy())

stream = sd.InputStream(samplerate=RATE, channels=1, dtype='float32', blocksize=BLOCK, callback=heard_sound)
stream.start()
words()
say('listening (whisper) on ' + str(sd.query_devices(kind='input')['name']))
noise = 0.005
talking = False
buf = []
pre = []
quiet = 0
checked = 0.0
while True:
    try:
        b = q.get(timeout=1.0)
    except queue.Empty:
        b = None
    now = time.time()
    if now - checked > 2:
        checked = now
        if not alive(GAME):
            say('the game closed')
            break
        words()
    if b is None:
        continue
    rms = float(np.sqrt(np.mean(b * b)))
    if not talking:
        if rms < noise * 2.5:
            noise = max(0.002, 0.95 * noise + 0.05 * rms)
        pre.append(b)
        pre = pre[-10:]
        if rms > max(noise * 3.0, 0.012):
            talking = True
            buf = list(pre)
            quiet = 0
        continue
    buf.append(b)
    quiet = quiet + 1 if rms < max(noise * 2.0, 0.008) else 0
    still = quiet * BLOCK / RATE
    dur = len(buf) * BLOCK / RATE
    if still < 0.3 and dur < 8:
        continue
    talking = False
    if dur - still < 0.3:
        continue
    audio = np.concatenate(buf)
    t0 = time.time()
    segs, info = model.transcribe(audio, language='en', beam_size=1, best_of=1, temperature=0.0, condition_on_previous_text=False, without_timestamps=True, initial_prompt=prompt, vad_filter=False)
    segs = list(segs)
    text = ' '.join(s.text for s in segs).strip()
    took = time.time() - t0
    nos = max([s.no_speech_prob for s in segs] or [1.0])
    lp = min([s.avg_logprob for s in segs] or [-9.0])
    if not text or nos > 0.6 or lp < -1.0:
        say('not sure: [%s] (speech %.2f, %.2f, took %.2f s)' % (text, 1 - nos, lp, took))
        continue
    say('heard: %s (%.2f, %.1f s, took %.2f s)' % (text, lp, dur, took))
    lag = time.time() - (now - still)
    with open(os.path.join(DIR, 'cmd_%d.txt' % int(time.time() * 1e7)), 'w', encoding='ascii', errors='ignore') as f:
        f.write('%s|%.2f|%.2f' % (text.replace('|', ' '), dur - still, lag))
stream.stop()
";

        /// <summary>
        /// The Windows recognizer: listening for orders to your bots, with the names and things it is given.
        /// Used until Whisper is set up.
        /// </summary>
        const string Script = @"param([string]$dir, [int]$game)
Add-Type -AssemblyName System.Speech
$log = Join-Path $dir 'listener.log'
function Say($m) { Add-Content -Path $log -Value ((Get-Date).ToString('HH:mm:ss') + ' ' + $m) }
Set-Content -Path (Join-Path $dir 'listener.pid') -Value $PID
$eng = New-Object System.Speech.Recognition.SpeechRecognitionEngine (New-Object System.Globalization.CultureInfo 'en-US')
try { $eng.SetInputToDefaultAudioDevice() } catch { Say ('no microphone: ' + $_); exit }
$eng.EndSilenceTimeout = [TimeSpan]::FromMilliseconds(250)
$eng.EndSilenceTimeoutAmbiguous = [TimeSpan]::FromMilliseconds(450)
$wordsFile = Join-Path $dir 'words.txt'
$stamp = [DateTime]::MinValue
$checked = [DateTime]::MinValue
$old = $null
function Ch([string[]]$a) { $c = New-Object System.Speech.Recognition.Choices; $c.Add($a); return $c }
function GB($x) { return New-Object System.Speech.Recognition.GrammarBuilder -ArgumentList $x }
function Build {
  $bots = @(); $names = @(); $props = @()
  if (Test-Path $wordsFile) { foreach ($l in Get-Content $wordsFile) { if ($l.StartsWith('bot:')) { $bots += $l.Substring(4) } elseif ($l.StartsWith('name:')) { $names += $l.Substring(5) } elseif ($l.StartsWith('prop:')) { $props += $l.Substring(5) } } }
  if ($bots.Count -eq 0) { $bots = @('buddy') }
  $t = @('that', 'this', 'there', 'here', 'me', 'that one', 'this one', 'over there')
  $t += $names
  $t += $bots
  foreach ($p in $props) { $t += ('that ' + $p); $t += ('this ' + $p); $t += ('the ' + $p) }
  $targets = Ch $t
  # (Said first: only a bot's name, the one told.)
  $who = Ch $bots
  $all = New-Object System.Speech.Recognition.Choices
  foreach ($verbs in @(@('drive to', 'go to', 'drive over to'), @('drive over', 'run over', 'ram', 'hit'))) {
    $g = New-Object System.Speech.Recognition.GrammarBuilder
    $g.Append((GB $who), 0, 1); $g.Append((Ch $verbs)); $g.Append($targets)
    $all.Add([System.Speech.Recognition.GrammarBuilder[]]@($g))
  }
  $g = New-Object System.Speech.Recognition.GrammarBuilder
  $g.Append((GB $who), 0, 1); $g.Append('drive around'); $g.Append($targets); $g.Append('and come back', 0, 1)
  $all.Add([System.Speech.Recognition.GrammarBuilder[]]@($g))
  $g = New-Object System.Speech.Recognition.GrammarBuilder
  $g.Append((GB $who), 0, 1); $g.Append((Ch @('stop', 'get out', 'wait', 'stay there')))
  $all.Add([System.Speech.Recognition.GrammarBuilder[]]@($g))
  $gram = New-Object System.Speech.Recognition.Grammar -ArgumentList (GB $all)
  # (The new words loaded beside the old, then the old let go: it never stops listening for it.)
  $eng.LoadGrammar($gram)
  if ($script:old -ne $null) { $eng.UnloadGrammar($script:old) }
  $script:old = $gram
  Say ('listening: ' + $bots.Count + ' bots, ' + $names.Count + ' others, ' + $props.Count + ' things')
}
function Words { if (Test-Path $wordsFile) { return (Get-Item $wordsFile).LastWriteTimeUtc } return [DateTime]::MinValue }
$stamp = Words
Build
Register-ObjectEvent -InputObject $eng -EventName SpeechRecognized -SourceIdentifier heard | Out-Null
Register-ObjectEvent -InputObject $eng -EventName SpeechRecognitionRejected -SourceIdentifier missed | Out-Null
Register-ObjectEvent -InputObject $eng -EventName RecognizeCompleted -SourceIdentifier ended | Out-Null
# Listening all the time (not a second and a half at a time, deaf in between).
$eng.RecognizeAsync([System.Speech.Recognition.RecognizeMode]::Multiple)
while ($true) {
  $e = Wait-Event -Timeout 1
  if ($e -ne $null) {
    $id = $e.SourceIdentifier
    $r = $e.SourceEventArgs.Result
    Remove-Event -EventIdentifier $e.EventIdentifier
    if ($id -eq 'ended') { Say 'stopped listening'; break }
    if ($r -ne $null) {
      $len = 1.0
      if ($r.Audio -ne $null) { $len = $r.Audio.Duration.TotalSeconds }
      # (Let go as unsure, but a whole order of the grammar and fairly sure: taken. henry hit george was let go at 0.5-0.58.)
      if (($id -eq 'heard' -and $r.Confidence -ge 0.45) -or ($id -eq 'missed' -and $r.Confidence -ge 0.5 -and $r.Text.Length -gt 0)) {
        $line = $r.Text + '|' + $len.ToString([System.Globalization.CultureInfo]::InvariantCulture)
        Set-Content -Path (Join-Path $dir ('cmd_' + [DateTime]::UtcNow.Ticks + '.txt')) -Value $line -Encoding ascii
        Say ('heard: ' + $r.Text + ' (' + [math]::Round($r.Confidence, 2) + ', ' + [math]::Round($len, 1) + ' s)')
      } else {
        Say ('not sure: ""' + $r.Text + '"" (' + [math]::Round($r.Confidence, 2) + ')')
      }
    }
  }
  if (([DateTime]::UtcNow - $checked).TotalSeconds -ge 2) {
    $checked = [DateTime]::UtcNow
    if (-not (Get-Process -Id $game -ErrorAction SilentlyContinue)) { Say 'the game closed'; break }
    $now = Words
    if ($now -ne $stamp) { $stamp = $now; try { Build } catch { Say ('grammar: ' + $_) } }
  }
}
$eng.RecognizeAsyncCancel()
";

        // The names given:
        class Named
        {
            /// <summary>
            /// The name as it was given, with capitals; Called and AtOf compare it ignoring case,
            /// and WriteWords writes it in lower case.
            /// </summary>
            public string name;
            /// <summary>
            /// The entry is keyed by this transform's native pointer; once the transform is
            /// destroyed or inactive, the next NameEveryone pass drops the entry.
            /// </summary>
            public Transform root;      // the whole (what a collider is looked up in)
            public Transform look;      // what is shown and followed
            public DoppelBot bot;       // whose bot it is (null for anyone else)
        }

        // The names given, by what was named, and by the bot named:
        static readonly Dictionary<IntPtr, Named> named = new Dictionary<IntPtr, Named>();
        /// <summary>
        /// Outlives the entries in named. When a bot's entry is dropped and the bot is later named
        /// again, Give takes the name from here, so the bot keeps what it was called.
        /// </summary>
        static readonly Dictionary<DoppelBot, string> botNames = new Dictionary<DoppelBot, string>();
        /// <summary>
        /// Starts 10 s in the past, so the first NameEveryone call runs at once instead of waiting
        /// out its 2 s gap.
        /// </summary>
        static float namedAt = -10f;

        /// <summary>
        /// The pool Give draws from at random. Heard also checks an order's first word against this
        /// whole pool with Like, so a near-name is taken as an address even when nobody has that
        /// name yet.
        /// </summary>
        static readonly string[] Names =
        {
            "Bob", "Sam", "Max", "Leo", "Tom", "Ben", "Jack", "Joe", "Dan", "Tim", "Ray", "Ned", "Ted", "Zack", "Finn", "Jake",
            "Luke", "Mike", "Nick", "Owen", "Paul", "Rick", "Sean", "Tony", "Vince", "Adam", "Carl", "Dave", "Eddie", "Frank",
            "Gary", "Hank", "Ivan", "Jim", "Kevin", "Larry", "Nate", "Oscar", "Pete", "Quinn", "Rob", "Steve", "Troy", "Victor",
            "Walt", "Abby", "Amy", "Anna", "Beth", "Cara", "Dana", "Ella", "Emma", "Fay", "Gina", "Ivy", "Jane", "Jill", "Kate",
            "Lily", "Lucy", "Mia", "Nina", "Olive", "Pam", "Rose", "Ruby", "Sara", "Tina", "Vera", "Wendy", "Zoe", "Alex",
            "Billy", "Charlie", "Danny", "Felix", "George", "Harry", "Henry", "Jerry", "Kyle", "Lenny", "Marco", "Norman",
            "Ollie", "Rocky", "Simon", "Teddy", "Ziggy", "Bruno", "Duke", "Gus", "Hugo", "Otto", "Molly", "Polly", "Daisy",
            "Betty", "Sally"
        };

        /// <summary>When the order files were last looked for.</summary>
        static float polledAt;

        // ---- Names. A bot needs a name before you can tell it one: every person and every bot is given one. ----

        /// <summary>The name a bot was given (empty if it has none yet).</summary>
        public static string NameOf(DoppelBot bot)
        {
            // A linear search over the live entries. A bot whose entry was dropped gets an empty
            // string here even though botNames still holds its name, so a spoken reply can begin
            // with an empty name.
            foreach (Named n in named.Values) if (n.bot == bot) return n.name;
            return "";
        }

        /// <summary>Give every person near you, and every bot of yours, a name.</summary>
        static void NameEveryone()
        {
            // Update calls this every frame, but the scene-wide scans below run at most once per 2
            // s of game time.
            if (Time.time - namedAt < 2f) return;
            namedAt = Time.time;

            // Forget those that are gone:
            List<IntPtr> gone = new List<IntPtr>();
            // Keys are gathered first and removed afterwards, because a Dictionary cannot be
            // changed while it is being enumerated.
            foreach (KeyValuePair<IntPtr, Named> kv in named)
            {
                Named n = kv.Value;
                // An entry is gone when Unity reports its root or look object destroyed, when its
                // root is inactive in the hierarchy, or when its bot has lost its rig.
                if (n.root == null || n.look == null || !n.root.gameObject.activeInHierarchy
                    || (n.bot != null && n.bot.Rig == null))
                    gone.Add(kv.Key);
            }
            foreach (IntPtr k in gone) named.Remove(k);

            // Your bots (puppets left out):
            foreach (DoppelBot b in Doppel.All)
            {
                // Puppets never get an entry, so they cannot be addressed by name, and OwnBots
                // leaves them out as well.
                if (b.Puppet) continue;
                // A bot without a head or rig has nowhere to show a label and nothing to look
                // colliders up in, so it waits for a later pass.
                if (b.Head == null || b.Rig == null) continue;
                // A bot that already has an entry is skipped. The values are copied into an array
                // only because Array.Exists takes one.
                if (Array.Exists(new List<Named>(named.Values).ToArray(), n => n.bot == b)) continue;
                // The rig is the root, so a ray hit on any part of the bot maps back to it in
                // WhoseIs; the head is where the label sits and what orders aim at.
                Give(b.Rig.transform, b.Head, b);
            }
            // NPCs with brains, and zombies:
            try
            {
                // FindObjectsOfType scans the whole scene. The try around it means a failure here
                // still lets the zombie pass below run.
                foreach (AIBrain brain in UnityEngine.Object.FindObjectsOfType<AIBrain>())
                {
                    if (brain == null) continue;
                    // The MarrowEntity above the brain, when there is one, becomes the root, so
                    // hits on any body part of the NPC are found by WhoseIs.
                    MarrowEntity ent = brain.GetComponentInParent<MarrowEntity>();
                    // The chest found by World.Chest is where the label is shown and where orders
                    // aim; without one, the brain's own transform is used.
                    Transform look = World.Chest(brain, out _);
                    Give(ent != null ? ent.transform : brain.transform, look != null ? look : brain.transform, null);
                }
            }
            catch (Exception) { }
            // Zombies get entries the same way as NPCs, with a null bot, so they can be named as
            // targets but never told orders.
            foreach (Transform t in World.Zombies())
            {
                if (t == null) continue;
                MarrowEntity ent = t.GetComponentInParent<MarrowEntity>();
                // Without an entity above, the top of the hierarchy stands for the whole.
                Give(ent != null ? ent.transform : t.root, t, null);
            }
        }

        /// <summary>
        /// Adds one entry for a root that is not named yet. A bot found in botNames gets its old
        /// name back; anything else gets a random unused pool name. When the pool is used up, the
        /// name is a pool name plus a number.
        /// </summary>
        static void Give(Transform root, Transform look, DoppelBot bot)
        {
            // Keyed by the root's native pointer, so a root with a live entry is never named twice
            // and later calls for it do nothing.
            if (root == null || named.ContainsKey(root.Pointer)) return;
            // Names held by live entries are taken; names of dropped entries are free again.
            HashSet<string> used = new HashSet<string>();
            foreach (Named n in named.Values) used.Add(n.name);
            List<string> free = new List<string>();
            foreach (string n in Names) if (!used.Contains(n)) free.Add(n);

            // A bot keeps the name it was given:
            bool had = bot != null && botNames.TryGetValue(bot, out _);
            // Fallback example: with named.Count equal to the pool length, the index is 0 and the
            // number is 1 + 1, giving "Bob 2". One more entry gives "Sam 2".
            string name = had ? botNames[bot]
                : free.Count > 0 ? free[UnityEngine.Random.Range(0, free.Count)]
                : Names[named.Count % Names.Length] + " " + ((named.Count / Names.Length) + 1);

            // Entries are never renamed here; only a new root gets a name.
            named[root.Pointer] = new Named { name = name, root = root, look = look, bot = bot };
            // Recording the bot's name lets a later entry for the same bot reuse it, even after
            // this entry is dropped.
            if (bot != null) botNames[bot] = name;
            // Only first namings are logged; a bot given its old name back is not announced again.
            if (!had) Log.Event("voice: " + (bot != null ? "a bot" : "an NPC") + " is called " + name);
        }

        /// <summary>
        /// Returns the first entry whose name matches ignoring case. It returns null for "me",
        /// "that" or thing phrases, which Meant handles on its own paths.
        /// </summary>
        static Named Called(string name)
        {
            foreach (Named n in named.Values) if (string.Equals(n.name, name, StringComparison.OrdinalIgnoreCase)) return n;
            return null;
        }

        /// <summary>Which named thing a collider belongs to (any part of it), if any.</summary>
        static Named WhoseIs(Collider c)
        {
            // Tests each entry's root with IsChildOf, so a collider anywhere under a named root
            // maps to that entry. When roots are nested, whichever entry the dictionary yields
            // first wins.
            if (c == null) return null;
            foreach (Named n in named.Values)
                if (n.root != null && c.transform.IsChildOf(n.root)) return n;
            return null;
        }

        // ---- Things around you (so the listener is given words for them). ----

        static readonly Dictionary<string, List<Transform>> things = new Dictionary<string, List<Transform>>();
        /// <summary>
        /// Starts 10 s in the past, so the first call lists things at once.
        /// </summary>
        static float thingsAt = -10f;

        // Words in such a name that say nothing:
        static readonly HashSet<string> notWords = new HashSet<string>
            { "the", "and", "for", "with", "prop", "props", "spawnable", "mesh", "big", "small", "large", "new", "old" };

        /// <summary>
        /// The last text written to words.txt. Starting empty means the first non-empty word list
        /// is written.
        /// </summary>
        static string wordsWritten = "";
        /// <summary>
        /// Only grows during a session. Words for things that have left stay in the listener's
        /// vocabulary, while Meant can only resolve things in the current list.
        /// </summary>
        static readonly HashSet<string> wordsEver = new HashSet<string>();

        /// <summary>Look for the things around you (every 5 s), and give them words.</summary>
        static void ListThings()
        {
            // Rebuilt at most every 5 s, because both scans touch many objects.
            if (Time.time - thingsAt < 5f) return;
            thingsAt = Time.time;
            // The map is rebuilt from scratch on each pass, so a thing that has gone can no longer
            // be chosen by name.
            things.Clear();
            // Distance is measured from your head. With no head, the distance filter below is
            // skipped and all spawned things are listed.
            Transform you = BoneLib.Player.Head;
            try
            {
                // Poolee marks things spawned from a crate, whose crate name gives the words.
                foreach (Poolee p in UnityEngine.Object.FindObjectsOfType<Poolee>())
                {
                    if (p == null || p.SpawnableCrate == null) continue;
                    // Spawned things farther than voice.things.within (400 m by default) from your
                    // head are left out.
                    if (you != null && (p.transform.position - you.position).magnitude > Tuning.F("voice.things.within", 400f)) continue;
                    // Only things with a rigidbody somewhere under them are listed.
                    if (p.GetComponentInChildren<Rigidbody>() == null) continue;
                    // Lowered so that words match the lower-case text made by Plain.
                    string name = World.NameOf(p).ToLowerInvariant();
                    // Letters only:
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    // Every non-letter becomes a space. For example, "crate_wood02" turns into
                    // "crate wood", which splits into "crate" and "wood".
                    foreach (char c in name) sb.Append(char.IsLetter(c) ? c : ' ');
                    string[] parts = sb.ToString().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    List<string> words = new List<string>();
                    // Words under 3 letters and the filler words in notWords are dropped.
                    foreach (string w in parts) if (w.Length >= 3 && !notWords.Contains(w)) words.Add(w);
                    // A name with no usable word is not listed at all.
                    if (words.Count == 0) continue;
                    // Each word points to this thing, so a single word such as "crate" can later
                    // pick any crate.
                    foreach (string w in words) Add(w, p.transform);
                    // Whole names, too:
                    if (words.Count > 1 && words.Count <= 3) Add(string.Join(" ", words), p.transform);
                }
            }
            catch (Exception) { }
            // Loose things near you that anyone can carry:
            try
            {
                // Counts loose bodies so that at most about 150 add words, which keeps the
                // vocabulary and the file small.
                int carriable = 0;
                // Several colliders can belong to one rigidbody; the set makes each body count
                // once.
                HashSet<IntPtr> done = new HashSet<IntPtr>();
                // Loose things are looked for only within voice.things.level (40 m by default) of
                // your head, and only when you have one.
                if (you != null)
                    foreach (Collider c in Physics.OverlapSphere(you.position, Tuning.F("voice.things.level", 40f), ~0, QueryTriggerInteraction.Ignore))
                    {
                        // Colliders with no attached rigidbody, such as static scenery, are
                        // skipped.
                        Rigidbody rb = c != null ? c.attachedRigidbody : null;
                        // Kinematic bodies cannot be carried or thrown, so they add no words.
                        if (rb == null || rb.isKinematic || !done.Add(rb.Pointer)) continue;
                        // Parts of any rig are people, and pooled spawnables were already listed
                        // above, so both are skipped here.
                        if (rb.GetComponentInParent<RigManager>() != null || rb.GetComponentInParent<Poolee>() != null) continue;
                        if (rb.GetComponentInChildren<Grip>() == null) continue; // nobody can carry it
                        if (carriable++ > 150) continue;                         // (no more than 150)
                        // Loose things add single words only, not the joined whole names that
                        // spawned things get.
                        foreach (string w in WordsOf(rb.name)) Add(w, rb.transform);
                    }
            }
            catch (Exception) { }
            // Called on every pass; WriteWords itself skips the disk when nothing changed.
            WriteWords();
        }

        /// <summary>A thing's name as words to say (short words and the spawner's own words left out).</summary>
        static List<string> WordsOf(string name)
        {
            // Used for loose bodies, whose object names often carry "(Clone)".
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // "clone" is cut out before splitting, so "Bucket(Clone)" lowers to "bucket(clone)",
            // becomes "bucket( )", and yields only "bucket".
            foreach (char c in name.ToLowerInvariant().Replace("clone", " ")) sb.Append(char.IsLetter(c) ? c : ' ');
            List<string> words = new List<string>();
            foreach (string w in sb.ToString().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (w.Length >= 3 && !notWords.Contains(w)) words.Add(w);
            return words;
        }

        /// <summary>
        /// One word can point at many transforms; Meant chooses among them by pointing, or by
        /// distance from your head.
        /// </summary>
        static void Add(string word, Transform t)
        {
            // Creates the list on the first use of a word.
            if (!things.TryGetValue(word, out List<Transform> list)) things[word] = list = new List<Transform>();
            list.Add(t);
        }

        /// <summary>
        /// Builds the word list from the current names and every word seen so far, and writes it
        /// only when the text differs from the last successful write.
        /// </summary>
        static void WriteWords()
        {
            // The file takes three kinds of line: "bot:" and "name:" (people), then "prop:" (things).
            List<string> lines = new List<string>();
            List<string> people = new List<string>();
            // Your bots are written as "bot:" and everyone else as "name:". The PowerShell grammar
            // lets only "bot:" names open an order, while both listeners use both kinds of name
            // when listening.
            foreach (Named n in named.Values) people.Add((n.bot != null ? "bot:" : "name:") + n.name.ToLowerInvariant());
            // Sorting makes the text independent of dictionary order, so the comparison below only
            // sees real changes.
            people.Sort();
            lines.AddRange(people);
            // Everything that has been there, not only what is there now:
            foreach (string w in things.Keys) wordsEver.Add(w);
            // Everything ever seen is written sorted, so prop lines stay in a stable order between
            // writes.
            List<string> rest = new List<string>(wordsEver);
            rest.Sort();
            foreach (string w in rest) lines.Add("prop:" + w);
            string text = string.Join("\n", lines);
            // An unchanged text is not rewritten. Both listeners check the file's modification
            // time every 2 s and rebuild their word lists only when it changes.
            if (text == wordsWritten) return;
            try
            {
                // Creates the voice folder if it is missing, so the write below can succeed.
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path.Combine(Folder, "words.txt"), text);
                wordsWritten = text;   // only once written, so a failed write is tried again
            }
            catch (Exception) { }
        }

        /// <summary>Pointing right now: from your controller, along where it points.</summary>
        static bool PointerNow(out Vector3 from, out Vector3 way)
        {
            // The outputs are zeroed first, because C# requires out values even when no controller
            // is found.
            from = way = Vector3.zero;
            // Which hand is read comes from voice.point.left compared with 0.5; the default of 0
            // gives the right controller.
            OpenControllerRig rig = BoneLib.Player.ControllerRig;
            // The right controller, or the left one when the setting says so:
            Transform t = Tuning.F("voice.point.left", 0) > 0.5f
                ? (rig != null && rig.leftController != null ? rig.leftController.transform : null)
                : (rig != null && rig.rightController != null ? rig.rightController.transform : null);
            // With no rig or controller, this returns false and Update records no pointing sample
            // for that frame.
            if (t == null) return false;
            // The controller's position and forward direction form the pointing line; way is a
            // unit vector, which the scoring code relies on.
            from = t.position;
            way = t.forward;
            return true;
        }

        /// <summary>Pointing as it was <paramref name="ago"/> seconds ago (so an order finds the point it was made with).</summary>
        static bool PointedAt(float ago, out Vector3 from, out Vector3 way)
        {
            // Picks the recorded sample nearest in time to ago seconds back, taken from the last 4
            // s kept by Update.
            from = way = Vector3.zero;
            float then = Time.time - ago;
            float best = float.MaxValue;
            foreach (Pointing p in pointing)
            {
                float d = Mathf.Abs(p.t - then);
                if (d < best) { best = d; from = p.from; way = p.way; }
            }
            // Fails when the nearest sample is a second or more off. With no samples at all, best
            // stays at MaxValue and this fails too. For example, an ago of 6 s against a 4 s
            // history finds its nearest sample 2 s away.
            return best < 1f;
        }

        /// <summary>Where your head was, and where it looked, as it was then.</summary>
        static bool LookedAt(float ago, out Vector3 eye, out Vector3 look)
        {
            // Same time search as PointedAt, but it reads the head pose stored with each sample.
            eye = look = Vector3.zero;
            float then = Time.time - ago;
            float best = float.MaxValue;
            foreach (Pointing p in pointing)
            {
                float d = Mathf.Abs(p.t - then);
                if (d < best) { best = d; eye = p.eye; look = p.look; }
            }
            // The direction must be long enough (squared length over 0.5), so a zero direction, as
            // left by the defaults, is refused.
            return best < 1f && look.sqrMagnitude > 0.5f;
        }

        /// <summary>The first thing along a line that is not you.</summary>
        static bool Ray(Vector3 from, Vector3 way, out RaycastHit hit)
        {
            // RaycastAll returns hits in no set order, so the nearest acceptable hit is found by
            // comparing distances.
            hit = default;
            // Your own rig is looked up once, so every hit can be tested against it.
            RigManager you = BoneLib.Player.RigManager;
            float best = float.MaxValue;
            bool got = false;
            // The ray reaches voice.ray metres (5000 by default) and ignores triggers.
            foreach (RaycastHit h in Physics.RaycastAll(from, way, Tuning.F("voice.ray", 5000f), ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.distance >= best) continue;
                // Hits on your own body are skipped, so pointing from inside your hand reaches
                // past it.
                if (you != null && h.collider.GetComponentInParent<RigManager>() == you) continue;
                // What you hold or stand on is skipped as well, so the ray finds the first thing
                // beyond you.
                if (OnYou(h.collider.transform, h.point)) continue;
                best = h.distance; hit = h; got = true;
            }
            return got;
        }

        /// <summary>The whole a thing belongs to: the MarrowEntity above it, else its root.</summary>
        static Transform WholeOf(Transform t)
        {
            // Climbs to the MarrowEntity above the transform; without one, the top of the
            // hierarchy stands for the whole.
            MarrowEntity me = t.GetComponentInParent<MarrowEntity>();
            return me != null ? me.transform : t.root;
        }

        /// <summary>The loose rigidbody in your hands (the right one first), if any.</summary>
        static Rigidbody YourHeld()
        {
            // The right hand is checked before the left, so with both hands full the right hand's
            // object is returned.
            foreach (Hand h in new[] { BoneLib.Player.RightHand, BoneLib.Player.LeftHand })
            {
                GameObject g = h != null ? h.m_CurrentAttachedGO : null;
                Rigidbody rb = g != null ? g.GetComponentInParent<Rigidbody>() : null;
                // A kinematic body, or one inside any rig, is not counted as a loose thing you
                // hold.
                if (rb != null && !rb.isKinematic && rb.GetComponentInParent<RigManager>() == null) return rb;
            }
            return null;
        }

        /// <summary>Whether a thing is yours (what is in your hand, or where you stand).</summary>
        static bool OnYou(Transform t, Vector3 at)
        {
            // Two tests: the transform is part of what a hand holds, or the point lies in a column
            // around where you stand.
            foreach (Hand h in new[] { BoneLib.Player.RightHand, BoneLib.Player.LeftHand })
            {
                GameObject g = h != null ? h.m_CurrentAttachedGO : null;
                // Compared against the whole of the held object, so any part of a held gun counts.
                if (g != null && t.IsChildOf(WholeOf(g.transform))) return true;
            }
            Transform head = BoneLib.Player.Head;
            // Without a head, only the hand test above can make something yours.
            if (head == null) return false;
            Vector3 d = at - head.position;
            // The column is within voice.onyou (0.7 m by default) sideways of your head, from 2 m
            // below it to 0.3 m above. A crate 1.5 m below and 0.4 m to the side counts as on you.
            return new Vector2(d.x, d.z).magnitude < Tuning.F("voice.onyou", 0.7f) && d.y < 0.3f && d.y > -2f;
        }

        /// <summary>The body of a thing: its grippable bit if it has one, else its first loose rigidbody.</summary>
        static Rigidbody BodyOf(Transform t)
        {
            // The search covers the whole the transform belongs to, so pointing at one part of a
            // thing still finds its grippable body.
            Transform whole = WholeOf(t);
            Rigidbody first = null;
            // The first non-kinematic body is kept as a fallback, but the first one with a Grip
            // under it wins at once.
            foreach (Rigidbody rb in whole.GetComponentsInChildren<Rigidbody>())
            {
                if (rb == null || rb.isKinematic) continue;
                if (first == null) first = rb;
                if (rb.GetComponentInChildren<Grip>() != null) return rb;
            }
            // With no loose body anywhere in the whole, this falls back to the transform's nearest
            // parent rigidbody, which may be kinematic or null.
            return first ?? t.GetComponentInParent<Rigidbody>();
        }

        /// <summary>The loose thing you meant: nearest to the line you pointed along or looked along (what is in
        /// your hands is left out, and what is by you counts for less).</summary>
        static Rigidbody Chosen(float ago)
        {
            // The lowest score over both the pointing line and the gaze line wins.
            Rigidbody best = null;
            float bestScore = float.MaxValue;
            // Along where you pointed, and along where you looked:
            List<(Vector3 at, Vector3 way)> looks = new List<(Vector3 at, Vector3 way)>();
            // Both lines are searched, so a thing can be chosen by looking at it as well as by
            // pointing at it.
            if (PointedAt(ago, out Vector3 e, out Vector3 w)) looks.Add((e, w));
            if (LookedAt(ago, out Vector3 e2, out Vector3 w2)) looks.Add((e2, w2));
            foreach ((Vector3 eye, Vector3 way) in looks)
            {
                // The sweep reaches 1.5 m past what the line first hits, clamped to 3–80 m, or 30
                // m when nothing is hit. A wall 10 m off gives an 11.5 m sweep, so things behind
                // the wall are not chosen.
                float length = Ray(eye, way, out RaycastHit hit) ? Mathf.Clamp(hit.distance + 1.5f, 3f, 80f) : 30f;
                HashSet<IntPtr> seen = new HashSet<IntPtr>();
                // A sphere sweep of voice.pick.wide (0.6 m by default) forgives pointing that is a
                // little off.
                foreach (RaycastHit h in Physics.SphereCastAll(eye, Tuning.F("voice.pick.wide", 0.6f), way, length, ~0, QueryTriggerInteraction.Ignore))
                {
                    Rigidbody rb = h.collider != null ? h.collider.attachedRigidbody : null;
                    // Several colliders can share one body, so each body is scored once per line.
                    if (rb == null || rb.isKinematic || !seen.Add(rb.Pointer)) continue;
                    if (rb.mass > Tuning.F("voice.pick.mass", 80f)) continue;       // a vehicle or a wall
                    if (rb.GetComponentInParent<RigManager>() != null) continue;    // someone
                    // Things already in your hands are never chosen.
                    if (InYourHands(rb.transform)) continue;                        // yours already
                    Vector3 c = rb.worldCenterOfMass;
                    Vector3 d = c - eye;
                    float along = Vector3.Dot(d, way);
                    float score = (d - way * along).magnitude + along * 0.02f + (OnYou(rb.transform, c) ? 1.5f : 0f);
                    if (score < bestScore) { bestScore = score; best = rb; }
                }
            }
            // Null when neither line had a usable sample or nothing passed the filters.
            return best;
        }

        /// <summary>Whether a thing is in one of your hands.</summary>
        static bool InYourHands(Transform t)
        {
            // The same hand test as in OnYou, without the part about where you stand.
            foreach (Hand h in new[] { BoneLib.Player.RightHand, BoneLib.Player.LeftHand })
            {
                GameObject g = h != null ? h.m_CurrentAttachedGO : null;
                if (g != null && t.IsChildOf(WholeOf(g.transform))) return true;
            }
            return false;
        }

        /// <summary>A loose thing near the line pointed along, else near where the line met something. Null if none.</summary>
        static Rigidbody NearLine(Vector3 from, Vector3 way, Vector3 met)
        {
            // The sweep reaches 1.5 m past where the line met something, and is at least 3 m long.
            float length = Mathf.Max(3f, (met - from).magnitude + 1.5f);
            Rigidbody best = null;
            float bestScore = float.MaxValue;
            HashSet<IntPtr> seen = new HashSet<IntPtr>();
            foreach (RaycastHit h in Physics.SphereCastAll(from, Tuning.F("voice.pick.wide", 0.6f), way, length, ~0, QueryTriggerInteraction.Ignore))
            {
                Rigidbody rb = h.collider != null ? h.collider.attachedRigidbody : null;
                if (rb == null || rb.isKinematic || !seen.Add(rb.Pointer)) continue;
                // The mass limit here is a fixed 30, lower than the 80 default Chosen reads from
                // voice.pick.mass.
                if (rb.mass > 30f) continue;                             // a vehicle
                if (rb.GetComponentInParent<RigManager>() != null) continue;
                // Things by you are skipped outright rather than scored worse, as Chosen does.
                if (OnYou(rb.transform, rb.worldCenterOfMass)) continue;
                if (World.NotForBots(rb)) continue;
                Vector3 c = rb.worldCenterOfMass - from;
                float along = Vector3.Dot(c, way);
                // The same score as in Chosen without the "by you" term, because such things never
                // reach it here.
                float score = (c - way * along).magnitude + along * 0.02f;
                if (score < bestScore) { bestScore = score; best = rb; }
            }
            // The sphere around the meeting point is searched only when the line itself found
            // nothing.
            if (best != null) return best;
            // The radius is voice.pick.near (1.5 m by default). Candidates here are ranked by
            // plain distance from the point, and bestScore is still MaxValue at this point.
            foreach (Collider col in Physics.OverlapSphere(met, Tuning.F("voice.pick.near", 1.5f), -1, QueryTriggerInteraction.Ignore))
            {
                Rigidbody rb = col != null ? col.attachedRigidbody : null;
                if (rb == null || rb.isKinematic || rb.mass > 30f) continue;
                if (rb.GetComponentInParent<RigManager>() != null) continue;
                if (OnYou(rb.transform, rb.worldCenterOfMass)) continue;
                if (World.NotForBots(rb)) continue;
                float d = (rb.worldCenterOfMass - met).magnitude;
                if (d < bestScore) { bestScore = d; best = rb; }
            }
            return best;
        }

        /// <summary>The mode the listener said it is using, read from its log (every 5 s until it is found).</summary>
        static void ModeToLog()
        {
            // Stops for good once a mode line is found, and otherwise looks at most every 5 s.
            // Only the Python listener writes a MODE line, so with the PowerShell one this keeps
            // checking every 5 s.
            if (modeSaid != null || Time.time - modeLookedAt < 5f) return;
            modeLookedAt = Time.time;
            try
            {
                // The log is shared with the listener, which appends to it.
                string f = Path.Combine(Folder, "listener.log");
                if (!File.Exists(f)) return;
                // FileShare.ReadWrite lets the file be opened while the listener still has it open
                // for appending.
                using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader rdr = new StreamReader(fs))
                {
                    // The whole log is read, and the last mode line wins, because a restarted
                    // listener appends a fresh one.
                    string line, found = null;
                    while ((line = rdr.ReadLine()) != null) if (line.Contains("MODE: ")) found = line;
                    if (found != null)
                    {
                        // Keeps the text after "MODE: ". A line ending "MODE: whisper on the
                        // graphics card" gives "whisper on the graphics card".
                        modeSaid = found.Substring(found.IndexOf("MODE: ") + 6);
                        MelonLogger.Msg("Doppel v2: voice - " + modeSaid);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>Where Whisper is (set up beside this game with the fast voice button, or found already) and its model.</summary>
        static string WhisperHome => File.Exists(Path.Combine(Mod.Folder, "voice-engine", "python", "python.exe"))
            || Directory.Exists(Path.Combine(Mod.Folder, "voice-engine", "venv"))
            ? Path.Combine(Mod.Folder, "voice-engine")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ValneLioWork", "whisper");

        /// <summary>
        /// The embedded Python that Install unpacks comes first; otherwise the python of a virtual
        /// environment is used.
        /// </summary>
        static string WhisperPython => File.Exists(Path.Combine(WhisperHome, "python", "python.exe"))
            ? Path.Combine(WhisperHome, "python", "python.exe")
            : Path.Combine(WhisperHome, "venv", "Scripts", "python.exe");

        /// <summary>
        /// The model folder that Install fills and that the Python script is given as model=.
        /// </summary>
        static string WhisperModel => Path.Combine(WhisperHome, "small.en");

        /// <summary>
        /// Whisper is used only when voice.whisper allows it (1 by default), and both the
        /// interpreter and the model weights exist. Otherwise Start falls back to the PowerShell
        /// listener.
        /// </summary>
        static bool WhisperThere => Tuning.F("voice.whisper", 1f) > 0.5f
            && File.Exists(WhisperPython) && File.Exists(Path.Combine(WhisperModel, "model.bin"));

        /// <summary>Start listening for spoken orders (Whisper as soon as it can be used, else Windows').</summary>
        public static void Start()
        {
            // With voice.on below 0.5, no listener is started and no file is written.
            if (Tuning.F("voice.on", 1f) < 0.5f) return;
            try
            {
                // The folder must exist before the scripts, the pid file or the order files can be
                // written.
                Directory.CreateDirectory(Folder);
                string py = Path.Combine(Folder, "listen.py");
                string ps1 = Path.Combine(Folder, "listen.ps1");
                // Read once, so the choice of script, file and process below all agree.
                bool whisper = WhisperThere;
                string script = whisper ? PyScript : Script;
                string scriptFile = whisper ? py : ps1;
                string pidFile = Path.Combine(Folder, "listener.pid");
                // True when the script on disk already matches the text in this build, so a
                // listener started from it can be kept running.
                bool wanted = File.Exists(scriptFile) && File.ReadAllText(scriptFile) == script;
                // A listener already running: kept if it is the wanted one, else stopped:
                if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile).Trim(), out int oldPid))
                {
                    // A pid of a process that has exited makes GetProcessById throw, which the
                    // catch ignores.
                    try
                    {
                        Process old = Process.GetProcessById(oldPid);
                        // Only a process whose name contains powershell or python is touched, so a
                        // pid reused by another program is left running.
                        string oldName = old != null && !old.HasExited ? old.ProcessName.ToLowerInvariant() : "";
                        if (oldName.Contains("powershell") || oldName.Contains("python"))
                        {
                            if (wanted && oldName.Contains(whisper ? "python" : "powershell")) return; // already running the wanted copy
                            // A listener of the wrong kind, or one that may run an older script,
                            // is stopped before the new one starts.
                            old.Kill();
                        }
                    }
                    catch (Exception) { }
                }
                // The script is written before starting. The Python listener runs it from this
                // file, and the file is what the next Start compares against.
                File.WriteAllText(scriptFile, script);
                // Order files left from before this start are deleted, so orders heard earlier are
                // not carried out now.
                foreach (string f in Directory.GetFiles(Folder, "cmd_*.txt"))
                {
                    File.Delete(f);
                }
                // The game's pid lets the listener end itself: both scripts check every 2 s
                // whether this process is still alive.
                string game = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
                // -I runs Python in isolated mode, without user site-packages or its environment
                // variables. The other arguments are key=value pairs that the script splits at the
                // first '='.
                ProcessStartInfo psi = whisper
                    ? new ProcessStartInfo(WhisperPython, "-I \"" + scriptFile + "\" \"dir=" + Folder + "\" game=" + game + " \"model=" + WhisperModel + "\" threads=" + ((int)Tuning.F("voice.whisper.threads", 4f)).ToString())
                    : new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command -");
                // "-Command -" makes PowerShell read the script from standard input, which is
                // written below.
                if (!whisper) psi.RedirectStandardInput = true;
                if (whisper) MelonLogger.Msg("Doppel: listening for orders with Whisper (talk normally, e.g. \"Henry, run over that\", pointing with your right hand)");
                // No window is shown; UseShellExecute must be false for the standard input
                // redirect to work.
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // Kept in the listener field; stopping is left to the scripts, which exit when the
                // game's process is gone.
                listener = Process.Start(psi);
                if (!whisper)
                {
                    // The script's first line is its param block. It is cut off and replaced by
                    // assignments to $dir and $game, and the rest runs inside a script block.
                    // Single quotes in the folder path are doubled, as PowerShell single-quoted
                    // strings require.
                    string body = script.Substring(script.IndexOf('\n') + 1);
                    listener.StandardInput.Write("$dir = '" + Folder.Replace("'", "''") + "'; $game = " + game + "\n& {\n" + body + "\n}\n\n");
                    // Closing input marks the end of the script text, so PowerShell runs what it
                    // has read.
                    listener.StandardInput.Close();
                }
                if (!whisper) MelonLogger.Msg("Doppel: listening for orders (say e.g. \"drive to that\", pointing with your right hand)");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Doppel: the voice listener could not start: " + e.Message);
            }
        }

        /// <summary>
        /// Set by the first Update, so Start and StartBrain run once from there, even if starting
        /// failed.
        /// </summary>
        static bool started;
        /// <summary>
        /// Act clears it before each order and Tell sets it. Whether it is set decides whether the
        /// bot's current activity and plan are stopped.
        /// </summary>
        static bool told;   // whether this order was answered

        /// <summary>Take the labels down.</summary>
        public static void Stop()
        {
            // Destroying both label objects and clearing the references makes Label build new ones
            // the next time a name or mark is shown.
            if (nameLabel != null) UnityEngine.Object.Destroy(nameLabel.gameObject);
            if (markLabel != null) UnityEngine.Object.Destroy(markLabel.gameObject);
            markLabel = null;
            nameLabel = null;
        }

        /// <summary>Every frame: keep where you point, name everyone, list things, and take the order files.</summary>
        public static void Update()
        {
            // The same switch as in Start; while it is off, nothing here runs and no order files
            // are read.
            if (Tuning.F("voice.on", 1f) < 0.5f) return;
            if (!started)
            {
                started = true;
                // Started from the first frame rather than at load, so Mod.Folder and the game's
                // systems are ready.
                Start();
                StartBrain();
            }
            // Runs queued actions on the game thread, including the answer from SetUpFastVoice's
            // worker.
            BrainUpdate();
            ModeToLog();
            try
            {
                // Where you point, kept and timed (so an order finds the point it was made with,
                // its words being recognized later).
                if (PointerNow(out Vector3 pf, out Vector3 pw))
                {
                    // Each sample stores the controller line and the head pose, so Chosen can use
                    // either pointing or gaze. Without a head, the controller stands in for it.
                    Transform head = BoneLib.Player.Head;
                    pointing.Add(new Pointing { t = Time.time, from = pf, way = pw,
                        eye = head != null ? head.position : pf, look = head != null ? head.forward : pw });
                    while (pointing.Count > 0 && Time.time - pointing[0].t > 4f) pointing.RemoveAt(0);
                }
                // Naming and listing run before the order files are read, so the names and things
                // an order refers to are current.
                NameEveryone();
                ListThings();
                ShowPointedName();
                // Order files are looked for at most every 0.15 s.
                if (Time.time - polledAt < 0.15f) return;
                polledAt = Time.time;
                if (!Directory.Exists(Folder)) return;
                // Files are taken in the order Directory.GetFiles returns them. Each name carries
                // the time it was written.
                foreach (string f in Directory.GetFiles(Folder, "cmd_*.txt"))
                {
                    string text = "";
                    // If reading or deleting fails, the order is skipped this time and its file
                    // stays to be read on a later poll.
                    try { text = File.ReadAllText(f).Trim(); File.Delete(f); } catch (Exception) { continue; }
                    // What was heard, how long it was said for, and how long ago it ended:
                    string[] parts0 = text.Split('|');
                    // Whisper lines are text|seconds spoken|seconds since the speech ended.
                    // PowerShell lines carry only text|seconds spoken, so for them the lag falls
                    // back to voice.point.ago (0.45 s by default).
                    float len = parts0.Length > 1 && float.TryParse(parts0[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float l2) ? l2 : 1f;
                    // Example: "drive to that|1.20|0.35" gives ago = 0.35 + 1.2 × 0.25 = 0.65 s, a
                    // quarter of the way back into the speech from its end.
                    float heardAgo = parts0.Length > 2 && float.TryParse(parts0[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float h2) ? h2 : Tuning.F("voice.point.ago", 0.45f);
                    // Judged by where you pointed while saying it:
                    Heard(parts0[0], heardAgo + len * Tuning.F("voice.point.along", 0.25f));
                }
            }
            catch (Exception e) { Log.Event("voice: " + e.Message); }
        }

        // An order is sentence words, with bot names and words for things (and "that" meaning what
        // is pointed at).

        /// <summary>Pointing, kept over a moment (an order's words take time to be recognized).</summary>
        struct Pointing { public float t; public Vector3 from, way, eye, look; }

        /// <summary>
        /// Kept in time order, oldest first. Update trims samples older than 4 s, so PointedAt and
        /// LookedAt can reach back up to almost 5 s with their 1 s tolerance.
        /// </summary>
        static readonly List<Pointing> pointing = new List<Pointing>();

        /// <summary>When the listener's log was last read for its mode.</summary>
        static float modeLookedAt = -10f;

        // Words an order may begin with that say nothing:
        static readonly string[] Fillers =
            { "hey", "ok", "okay", "yo", "um", "uh", "please", "now", "so", "alright", "right", "and", "then", "can", "you", "could", "go", "just" };

        // Words that are orders (never taken for a name):
        static readonly HashSet<string> OrderWords = new HashSet<string>
        {
            "pick", "kill", "hit", "ram", "run", "go", "stop", "use", "take", "grab", "hold", "toss", "pass", "fire", "shoot",
            "drive", "come", "get", "stand", "stay", "wait", "park", "follow", "bring", "throw", "catch", "reload", "faster",
            "slower", "drop", "put", "draw", "move", "head", "back", "give", "hand", "fetch", "help", "jump", "leave", "board",
            "hop", "smash", "crash", "fill", "pull", "press", "halt", "freeze", "away", "here", "there", "that", "this", "them",
            "it", "all", "gun", "car", "over", "around", "round", "into", "down", "straight", "crouch", "duck", "squat", "up",
            "jump", "ahead", "wave", "explore", "wander", "roam", "walk", "look", "punch", "stab", "slash", "climb", "scale",
            "beat", "smack", "strike", "knife", "box", "normal"
        };

        /// <summary>Lower-case letters, digits and single spaces only.</summary>
        static string Plain(string text)
        {
            // Example: "Henry, run over THAT!" becomes "henry run over that". Letters are lowered
            // first, then every other character becomes a space, and runs of spaces collapse to
            // one.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in text.ToLowerInvariant()) sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
            return string.Join(" ", sb.ToString().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>Whether any of the phrases is said, as whole words.</summary>
        static bool Has(string words, params string[] any)
        {
            // Padding with spaces makes each phrase match only whole words in order, so "at" does
            // not match inside "that".
            string padded = " " + words + " ";
            foreach (string a in any) if (padded.Contains(" " + a + " ")) return true;
            return false;
        }

        /// <summary>How many letters apart two words are (edit distance).</summary>
        static int Apart(string a, string b)
        {
            // The classic edit-distance table: d[i, j] is the number of edits between the first i
            // letters of a and the first j letters of b. "henri" and "henry" are 1 apart.
            int[,] d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Mathf.Min(Mathf.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            // The bottom-right cell is the distance between the whole words.
            return d[a.Length, b.Length];
        }

        /// <summary>The closest of those to a word (longer ones may be further off), or null.</summary>
        static string Like(string word, IEnumerable<string> those)
        {
            // Ties keep the first candidate found, because a later one must be strictly closer.
            string best = null;
            int bestApart = int.MaxValue;
            foreach (string one in those)
            {
                string low = one.ToLowerInvariant();
                // Equal words skip the table and count as 0 apart.
                int apart = low == word ? 0 : Apart(word, low);
                // Names of 7 letters or more allow 2 edits, 4–6 letters allow 1, and shorter names
                // must match exactly. So "hanry" finds "Henry", but "bom" never finds "Bob".
                int allowed = low.Length >= 7 ? 2 : low.Length >= 4 ? 1 : 0;
                if (apart <= allowed && apart < bestApart) { bestApart = apart; best = one; }
            }
            return best;
        }

        /// <summary>Every name given so far.</summary>
        static IEnumerable<string> GivenNames()
        {
            // Read lazily over the live entries, so the dictionary must not change while a caller
            // is still enumerating.
            foreach (Named n in named.Values) yield return n.name;
        }

        /// <summary>An order said aloud: words read off the file the listener writes.</summary>
        static void Heard(string said, float ago)
        {
            // Orders are matched against the plain lower-case text; the raw text is kept only for
            // logs and replies.
            string text = Plain(said);
            Log.Event("voice: heard \"" + said + "\"");
            List<string> w = new List<string>(text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            while (w.Count > 0 && Array.IndexOf(Fillers, w[0]) >= 0) w.RemoveAt(0);
            // An order of nothing but filler words is dropped without any reply.
            if (w.Count == 0) return;

            // "henry, come back": a name first, then the order (an order word is never taken for a name):
            DoppelBot who = null;
            // Needs at least two words, so a lone name is not consumed and left with no order. An
            // order word is never taken for a name.
            if (w.Count > 1 && !OrderWords.Contains(w[0]))
            {
                // A given name, or a near match of one, addresses that entry.
                string called = NameIn(w[0]);
                // A word near a pool name that nobody has yet is still removed as an address. The
                // nearest bot is then told, since no bot holds that name.
                if (called != null || Like(w[0], Names) != null)
                {
                    // A name belonging to an NPC gives a null bot here, so the order goes on to
                    // the all-check and then to the nearest bot.
                    who = called != null ? Called(called).bot : null;
                    w.RemoveAt(0);
                }
            }

            string all = string.Join(" ", w);
            // Only when no bot was named: "everyone follow me" goes to every bot that OwnBots
            // returns.
            if (who == null && Has(all, "all of you", "everyone", "everybody", "all", "guys", "you all", "yall", "team"))
            {
                // The group words are removed before the order is read. "you" is removed only when
                // "you all" was said, so "can you all" keeps nothing of the address.
                w.RemoveAll(x => x == "all" || x == "of" || x == "everyone" || x == "everybody" || x == "guys" || x == "yall" || x == "team" || (x == "you" && all.Contains("you all")));
                List<DoppelBot> mine = OwnBots();
                Log.Event("voice: to all " + mine.Count + " of them");
                // first is true only for the first bot, so hand, give and drive orders go to one
                // bot, while posture, speed and similar orders reach every bot.
                for (int n = 0; n < mine.Count; n++) Act(mine[n], w, ago, said, text, n == 0, true);
                return;
            }
            // With no name and no group word, the order goes to the nearest bot of yours, and a
            // driving bot is preferred.
            if (who == null) who = NearestOwnBot();
            if (who == null) { Tell("No bot of yours to tell"); return; }
            Act(who, w, ago, said, text, true, false);
        }

        /// <summary>A given name that a word is, or is close to.</summary>
        static string NameIn(string word)
        {
            // An exact match comes first; otherwise a near match within Like's edit limits, unless
            // the word is an order word.
            foreach (string n in GivenNames()) if (string.Equals(n, word, StringComparison.OrdinalIgnoreCase)) return n;
            return OrderWords.Contains(word) ? null : Like(word, GivenNames());
        }

        /// <summary>Your bots that can be told (not enemies, the dead or puppets): the ones an order to all reaches.</summary>
        static List<DoppelBot> OwnBots()
        {
            // Enemies, dead bots, puppets and bots without a head are left out; the rest can be
            // told.
            List<DoppelBot> list = new List<DoppelBot>();
            foreach (DoppelBot b in Doppel.All)
                if (!b.enemy && !b.dead && !b.Puppet && b.Head != null) list.Add(b);
            return list;
        }

        /// <summary>Do one order for one bot (all is set for an order to all of them).</summary>
        static void Act(DoppelBot who, List<string> w, float ago, string said, string text, bool first, bool all)
        {
            // The moves looked up are this bot's while it acts:
            string handed = Moves.Who;
            // Moves.Who is set to this bot's avatar key for the length of the order and restored
            // in the finally block, so move lookups during the order use this bot's moves.
            Moves.Who = who?.AvatarKey;
            // Called before any matching, so moves that depend on what the bot holds are ready
            // when the order runs.
            who?.MovesForWhatItHolds();
            // A snapshot of what the bot is doing, compared afterwards to see whether the order
            // changed it.
            object wasDoing = who?.DoingWhat;
            // Reset before each bot's order, so a reply to the previous bot does not count for
            // this one.
            told = false;
            try
            {
                string plain = string.Join(" ", w);
                // Only an order to a single bot is offered to the brain; if the brain takes it,
                // the bot's current activity is interrupted.
                if (!all && who != null && ForBrain(plain) && AskBrain(who, plain, ago))
                {
                    // The brain takes it: what it was doing stops.
                    if (wasDoing != null) who.Interrupt();
                    return;
                }
                // The phrase matching below does the actual work; it calls Tell for each outcome,
                // including refusals.
                ActFor(who, w, ago, said, text, first, all);
                // Told something and still doing the same: that stops.
                if (told && wasDoing != null && who.DoingWhat == wasDoing) who.Interrupt();
                // Told: its plan stops.
                if (told)
                {
                    // Any answer, even "Not you", stops the bot's plan.
                    who?.StopPlan();
                    return;
                }
                // Not understood, and long enough: the brain is asked.
                if (!all && who != null && w.Count >= 3) AskBrain(who, plain, ago);
            }
            finally { Moves.Who = handed; Moves.Prop = null; }
        }

        /// <summary>One order for one bot.</summary>
        static void ActFor(DoppelBot who, List<string> w, float ago, string said, string text, bool first, bool all)
        {
            // The words after any name, fillers and group words have been removed, joined back
            // together for phrase matching.
            string plain = string.Join(" ", w);
            string whoName = NameOf(who);
            // Kept as separate words for AtOf, which looks for names and things word by word.
            List<string> rw = new List<string>(plain.Split(' '));
            // The single word "to" also sets wantsDrive. That matters further down: an order to
            // all that contains any drive word is carried out by the first bot only.
            bool wantsDrive = Has(plain, "drive", "go", "run", "ram", "hit", "around", "head", "move", "smash", "crash", "to");
            // By you: a step and a half from your head towards the bot (where it is when you have no head):
            Transform yourHead = BoneLib.Player.Head;
            // A spot at head height, 1.5 m from you towards the bot. With your head at (0, 1.7, 0)
            // and the bot's at (3, 1.5, 4), the flat direction is (0.6, 0, 0.8), so byYou is (0.9,
            // 1.7, 1.2).
            Vector3 byYou = yourHead == null ? who.FeetAt
                : yourHead.position + FlatOf(who.Head != null ? who.Head.position - yourHead.position : Vector3.forward).normalized * 1.5f;

            // Phrases are tested in a fixed order and the first match wins. So longer or more
            // specific phrases come before those they contain: "put it away" before "put it down",
            // "get out" before "get in".
            if (Has(plain, "put it away", "put away", "put your gun away", "put the gun away", "gun away", "weapon away", "holster", "holster it", "put that away"))
            { Tell(whoName + (who.VoiceHolster(false) ? ": putting it away" : ": nothing in its hand to put away")); return; }
            // "pull out" and "take out" draw a holstered gun here, before the hand orders below
            // could read "take" as picking something up.
            if (Has(plain, "draw", "gun out", "weapon out", "pull out", "take out", "get your gun", "arm yourself", "get out your gun", "pull your gun"))
            { Tell(whoName + (who.VoiceHolster(true) ? ": gun out" : ": no gun put away")); return; }
            // (Asked before "hold": "hold it like this" keeps how you hold the thing.)
            if (Has(plain, "hold it like this", "hold like this", "hold this like this", "like this"))
            {
                // Saves how your own hands hold their thing; the returned name, or null, decides
                // the reply.
                string one = HoldBook.SaveYours(BoneLib.Player.LeftHand, BoneLib.Player.RightHand);
                Tell(one != null ? "holds the " + one + " like you now" : "hold the thing as you want it held, then say it");
                return;
            }
            // Matched before the stop and hand orders, so "drop it" never reaches them.
            if (Has(plain, "put it down", "put down", "put that down", "drop", "drop it", "let go", "let it go"))
            { Tell(whoName + (who.VoiceHeld(DoppelBot.HandOrder.Drop) ? ": putting it down" : ": holds nothing")); return; }
            // ("get out" before "get in".)
            if (Has(plain, "get out", "get off", "hop out", "jump out", "exit", "leave the car", "out of the car"))
            {
                // Matched before "get in", so phrases such as "jump out" never reach the boarding
                // branch.
                who.VoiceStop(true);
                Tell(whoName + ": getting out");
                return;
            }
            // "get in" may name what it gets into:
            if (Has(plain, "get in", "hop in", "jump in", "get into", "get inside", "board", "get in the car"))
            {
                // AtOf finds a named car or "that"; boarded says whether one was named or pointed
                // at.
                string boardWhat = AtOf(rw, false, out bool boarded);
                Vector3 boardAt = Vector3.zero;
                Transform boardOn = null;
                // If a car was given but Meant cannot find it, Meant has already spoken, and
                // boardOn is cleared. The bot is then asked to board with no car given, as if none
                // had been named.
                if (boarded && boardWhat != "me" && !Meant(boardWhat, ago, false, out boardAt, out boardOn, out string which0)) boardOn = null;
                // The reply depends on VoiceDrive's result; a false result means it found no car
                // to get to.
                bool boards = who.VoiceDrive(DoppelBot.DriveOrder.Board, boardAt, boardOn, false, text);
                Tell(whoName + (boards ? ": getting in" : ": can't (no car it can get to)"));
                return;
            }

            // Posture:
            if (Has(plain, "stand up", "get up", "stand straight", "up straight", "on your feet", "stop crouching") && !Has(plain, "get up on"))
            { who.VoicePosture(DoppelBot.Posture.Up); Tell(whoName + ": standing up"); return; }
            // "go down" crouches here, because this test comes before any drive words are checked.
            if (Has(plain, "crouch", "crouch down", "duck", "get down", "squat", "go down", "crouching"))
            { who.VoicePosture(DoppelBot.Posture.Crouch); Tell(whoName + ": crouching"); return; }
            // A jump with in, into, out or on is not a plain jump; such phrases reach the car and
            // climb branches instead.
            if (Has(plain, "jump", "jump up", "hop") && !Has(plain, "in", "into", "out", "on"))
            { who.VoiceJump(); Tell(whoName + ": jumping"); return; }
            // Speed:
            if (Has(plain, "faster", "speed up", "quicker", "hurry", "hurry up", "full speed"))
            { who.VoiceSpeed(Tuning.F("voice.faster", 1.4f)); Tell(whoName + ": faster"); return; }
            // "easy" alone counts as slower, because Has matches it as a whole word anywhere in
            // the order.
            if (Has(plain, "slower", "slow down", "calm down", "take it easy", "easy"))
            { who.VoiceSpeed(Tuning.F("voice.slower", 0.7f)); Tell(whoName + ": slower"); return; }
            // A factor of 0 gives the bot back its own speed.
            if (Has(plain, "normal speed", "regular speed", "usual speed"))
            { who.VoiceSpeed(0); Tell(whoName + ": its own speed"); return; }

            // ("walk around" is walking on its own, unless "drive" is said.)
            if (Has(plain, "walk around", "walk about", "look around", "explore", "wander", "go explore", "do your thing", "on your own", "roam") && !Has(plain, "drive"))
            { who.VoiceRoam(); Tell(whoName + ": walking around on its own"); return; }
            // Tested before "come here", so "come with me" makes the bot follow instead of walking
            // to a spot.
            if (Has(plain, "follow me", "follow", "come with me", "with me")) { who.VoiceFollow(); Tell(whoName + ": following you"); return; }
            // Any remaining "away" sends the bot off; "put it away" was already matched near the
            // top.
            if (Has(plain, "away", "leave me", "back off", "get lost", "leave me alone", "scram", "go home"))
            { who.VoiceAway(); Tell(whoName + ": going away"); return; }
            // Tested before the stop orders, so "come over here" is not read as "stand here".
            if (Has(plain, "come here", "come to me", "over here", "come back to me", "come over here"))
            {
                // A bot in a car, or any order with "drive" in it, drives to your head through
                // DriveOrder.
                if (who.InCar || Has(plain, "drive"))
                {
                    // A driving bot drives to you.
                    DriveOrder(who, whoName, DoppelBot.DriveOrder.To, "me", ago, false, text);
                    return;
                }
                // Else it walks to you.
                who.VoiceStand(byYou);
                Tell(whoName + ": coming to you");
                return;
            }

            // A stop order with driving words ("drive", "run over", "ram") is not taken here and
            // falls through to the drive orders.
            if (Has(plain, "stop", "wait", "stay", "hold on", "freeze", "halt", "park", "stand") && !Has(plain, "drive", "run over", "ram"))
            {
                // A bot in a car, one riding, or an order with "park" in it is stopped rather than
                // given a place to stand.
                if (who.InCar || who.Riding || Has(plain, "park"))
                {
                    who.VoiceStop(false);
                    Tell(whoName + ": stopping");
                    return;
                }
                // Staying where it is is the default when no place word was said.
                Vector3 at = who.FeetAt;
                string where = "where it is";
                // "here" without "there" means by you. "there", "that" or "this" go through Meant,
                // which speaks and ends the order when nothing was pointed at.
                if (Has(plain, "here") && !Has(plain, "there")) { at = byYou; where = "by you"; }
                else if (Has(plain, "there", "that", "this") &&
                    !Meant("there", ago, false, out at, out Transform onIt, out where)) return;
                // Standing also sets the upright posture, so a crouching bot stands up where it is
                // told to stay.
                who.VoiceStand(at);
                who.VoicePosture(DoppelBot.Posture.Up);
                Tell(whoName + ": standing " + where);
                // The mark shows where the bot was sent to stand for the next 3 s.
                Mark(at, "▼ stand");
                return;
            }
            // The reply depends on whether a Wave move exists for this bot.
            if (Has(plain, "wave", "wave at me", "say hi", "say hello", "wave hello"))
            { Tell(whoName + (who.VoiceWave() ? ": waving" : ": no Wave move recorded yet")); return; }
            // VoiceReload's result decides between the two replies.
            if (Has(plain, "reload", "new mag", "new magazine", "change mag"))
            { Tell(whoName + (who.VoiceReload() ? ": reloading" : ": no gun in hand")); return; }
            // Climbing is not offered to a bot in a car, so the order falls through to the later
            // branches.
            if (Has(plain, "climb", "climb up", "scale", "get up on", "go up on") && !who.InCar)
            {
                string pWhat = AtOf(rw, false, out bool climbing);
                Vector3 pAt = Vector3.zero;
                Transform pOn = null;
                string which = "what is in front of it";
                if (climbing && pWhat != "me" && !Meant(pWhat, ago, false, out pAt, out pOn, out which)) return; // told inside
                // "climb up to me" aims at your head's position; with no head, at the world
                // origin.
                if (pWhat == "me") { Transform hh = BoneLib.Player.Head; pAt = hh != null ? hh.position : Vector3.zero; which = "up to you"; }
                if (!who.VoiceClimb(pAt, pOn)) return;                  // too low / too tall / out of reach
                Tell(whoName + ": climbing " + which);
                if (climbing) Mark(pOn != null ? pOn.position : pAt, "▼ climb");
                return;
            }
            // Melee comes before shooting. "hit" counts only outside a car and without driving
            // words. "kill" is melee only for a bot that cannot shoot, and only when no drive word
            // was said.
            if (Has(plain, "punch", "stab", "slash", "beat", "smack", "strike", "knife", "box") || (Has(plain, "hit") && !Has(plain, "drive", "run over", "car") && !who.InCar) || (Has(plain, "kill") && !wantsDrive && !who.CanShoot))
            {
                string hWhat = AtOf(rw, false, out bool hitting);
                // You can never be the target of a melee order.
                if (hWhat == "me") { Tell("Not you"); return; }
                Vector3 nAt = Vector3.zero;
                Transform nTarget = null;
                string name = "what is in front of it";
                // toHit set to true makes Meant refuse you as the target as well.
                if (hitting && !Meant(hWhat, ago, true, out nAt, out nTarget, out name)) return;
                // Knife words choose a stab rather than a strike.
                bool knife = Has(plain, "stab", "slash", "knife");
                if (!who.VoiceStrike(knife, nAt, nTarget)) return;
                Tell(whoName + (knife ? ": stabbing " : ": hitting ") + name);
                if (hitting) Mark(nTarget != null ? nTarget.position : nAt, "▼ " + name);
                return;
            }
            // A "kill" without drive words that melee did not take becomes shooting.
            if (Has(plain, "shoot", "fire", "open fire", "blast", "gun down", "shoot at") || (Has(plain, "kill") && !wantsDrive))
            {
                string sWhat = AtOf(rw, false, out bool shooting);
                // The bot is never told to shoot at you.
                if (sWhat == "me") { Tell("Not at you"); return; }
                Vector3 at = Vector3.zero;
                Transform target = null;
                string name = "what it aims at";
                // With nothing given, the bot shoots at what it aims at, and no mark is shown.
                if (shooting && !Meant(sWhat, ago, true, out at, out target, out name)) return;
                // When VoiceShoot fails, there is no reply from here.
                if (!who.VoiceShoot(at, target)) return;
                Tell(whoName + ": shooting " + name);
                if (shooting) Mark(target != null ? target.position : at, "▼ " + name);
                return;
            }
            // "give it to henry": this bot gives what it holds to the other one.
            DoppelBot taker = null;
            // Giving to another bot: "give it to henry" makes this bot hand over what it holds.
            // "give me" and the like are left to the Bring order below. The taker is the bot whose
            // first name word was said, and any other bot wins over the one being told.
            if (Has(plain, "give", "pass", "hand") && !Has(plain, "give me", "pass me", "hand me", "to me"))
                foreach (DoppelBot b in Doppel.All)
                    if (b != null && !b.enemy && !b.dead && b.Head != null && botNames.TryGetValue(b, out string nm0)
                        && nm0.Length > 0 && rw.Contains(nm0.Split(' ')[0].ToLowerInvariant()) && (b != who || taker == null)) taker = b;
            // On an order to all, only the first bot handles the give.
            if (taker != null && first)
            {
                DoppelBot me = who;
                // Told to give to itself: the bot nearest the taker gives it.
                if (me == taker)
                {
                    // When a bot is told to give to itself, the giver becomes the live bot nearest
                    // the taker, measured by squared distance between their feet.
                    me = null;
                    float best = float.MaxValue;
                    foreach (DoppelBot b in Doppel.All) if (b != taker && !b.enemy && !b.dead && b.Head != null)
                            { float d = (b.FeetAt - taker.FeetAt).sqrMagnitude; if (d < best) { best = d; me = b; } }
                }
                // With no other live bot, there is nobody to give from.
                if (me == null) { Tell(NameOf(taker) + ": no one else to give it"); return; }
                // AtOf is called only to learn whether something was pointed at. The taker's first
                // name is removed first, so it is not read as the target.
                AtOf(rw.FindAll(x => x != NameOf(taker).Split(' ')[0].ToLowerInvariant()), me.HoldsSomething, out bool pointed);
                // What is pointed at, when something was pointed at or it holds nothing; else what it holds:
                Rigidbody thing = pointed || !me.HoldsSomething ? Chosen(ago) : null;
                // thing is null when the giver holds something and nothing was pointed at; the
                // giver then hands over what it holds.
                bool gived = me.VoiceGive(taker, thing);
                Tell(NameOf(me) + (gived ? ": giving " + (thing != null ? "the " + thing.name : "it") + " to " + NameOf(taker) : ": has nothing to give (point at something)"));
                return;
            }
            if (taker != null) return; // (an order to all: given once)

            // Hand orders:
            DoppelBot.HandOrder? how = null;
            // Tested in this order: throw, bring, keep, use. "pass" reaches here only when no bot
            // taker was named.
            if (Has(plain, "throw", "toss", "pass", "chuck", "catch"))              how = DoppelBot.HandOrder.Toss;
            else if (Has(plain, "bring", "give me", "give it to me", "fetch", "get me", "hand me", "hand it to me"))     how = DoppelBot.HandOrder.Bring;
            else if (Has(plain, "pick", "grab", "pick up", "get that", "get this", "hold") || (Has(plain, "take") && !Has(plain, "take me")))  how = DoppelBot.HandOrder.Keep;
            else if (Has(plain, "use", "press", "activate", "turn on", "pull the trigger"))  how = DoppelBot.HandOrder.Use;
            // A hand or drive order to all is carried out by the first bot only:
            if (!first && (how != null || wantsDrive)) return;
            if (how.HasValue)
            {
                // "me" and "us" are removed, so in "bring me that" the target is "that" and not
                // you.
                string at = AtOf(rw.FindAll(x => x != "me" && x != "us"), who.HoldsSomething, out bool sawPoint);
                // Only the start of the reply; the target's name is added to it.
                string doing = how == DoppelBot.HandOrder.Toss ? "throwing you " : how == DoppelBot.HandOrder.Bring ? "bringing you " : how == DoppelBot.HandOrder.Keep ? "picking up " : "using ";
                string nameAt = at;
                Rigidbody yours = YourHeld();
                // A keep order such as "take this" or "here", while you hold something, makes the
                // bot come and take it from you instead of looking for a target.
                if (yours != null && how == DoppelBot.HandOrder.Keep && Has(plain, "take this", "take it", "hold this", "hold it", "have this", "take this gun", "take that", "here"))
                {
                    who.VoiceTakeFromYou(yours);
                    Tell(whoName + ": coming for it, let go of it when it is by you");
                    return;
                }
                if (!sawPoint && !who.HoldsSomething) sawPoint = true;   // holding nothing: what is pointed at
                // A bot that holds something and was given no target applies the order to what it
                // already holds.
                if (!sawPoint)
                {
                    Tell(whoName + (who.VoiceHeld(how.Value) ? ": " + doing + "what it holds" : ": it holds nothing (point at something)"));
                    return;
                }
                Rigidbody held = null;
                // A named thing is tried first, and its body is found with BodyOf. "that", or a
                // name Meant could not place, falls back to Chosen.
                if (at != "that" && Meant(at, ago, false, out Vector3 at5, out Transform on5, out nameAt) && on5 != null)
                    held = BodyOf(on5);
                if (held == null)
                {
                    held = Chosen(ago);
                    // With nothing chosen, the reply says "that".
                    nameAt = held != null ? "the " + held.name : "that";
                }
                // VoicePick's result decides the reply, and whether the mark is shown.
                bool went = who.VoicePick(held, how.Value);
                Tell(whoName + (went ? ": " + doing + nameAt : held == null ? ": nothing loose there (point or look at it)" : ": nothing on the " + held.name + " to take hold of"));
                // The mark sits over the body's centre of mass, which is clear of its pivot.
                if (went) Mark(held.worldCenterOfMass, "▼ " + nameAt);
                return;
            }

            // Phrases with "back" ask the bot to return after driving to the target.
            bool fromYou = Has(plain, "come back", "and back", "back here", "then back", "return", "and return");
            // given separates "drive around" (roaming) from "drive around that" (circling a
            // target).
            AtOf(rw, false, out bool given);

            DoppelBot.DriveOrder order;
            // Straight ahead is tested first, so "drive straight" is not read as "drive to".
            if (Has(plain, "straight", "straight ahead", "go straight", "drive straight", "keep straight", "dead ahead"))
                order = DoppelBot.DriveOrder.Straight;
            else if (Has(plain, "keep driving", "just drive", "cruise", "drive anywhere", "explore", "drive about")
                || (Has(plain, "around", "round", "about") && !given)) order = DoppelBot.DriveOrder.Roam;
            else if (Has(plain, "around", "round", "circle", "circles")) order = DoppelBot.DriveOrder.Around;
            else if (!Has(plain, "over to", "over there") && Has(plain, "run over", "drive over", "run down", "ram", "hit", "smash", "crash into", "run into", "drive into", "plow", "flatten", "squash", "kill"))
                order = DoppelBot.DriveOrder.Over;
            else if (Has(plain, "drive", "go", "head", "move", "to", "take me")) order = DoppelBot.DriveOrder.To;
            else { Tell("Heard \"" + said + "\" but did not know it"); return; }

            // Roaming and straight driving need no target, so they skip DriveOrder.
            if (order == DoppelBot.DriveOrder.Roam || order == DoppelBot.DriveOrder.Straight)
            {
                bool g = who.VoiceDrive(order, Vector3.zero, null, false, text);
                string did = order == DoppelBot.DriveOrder.Roam ? ": driving around the map" : ": driving straight on";
                Tell(whoName + (g ? did : ": can't (no car it can get to)"));
                return;
            }

            // AtOf is asked again, this time for the target's words.
            DriveOrder(who, whoName, order, AtOf(rw, false, out _), ago, fromYou, text);
        }

        /// <summary>A driving order at one thing or person.</summary>
        static void DriveOrder(DoppelBot who, string whoName, DoppelBot.DriveOrder order,
            string at, float ago, bool back, string text)
        {
            // Over sets toHit, so "run over me" is refused. When Meant fails it has already
            // spoken, so nothing more is said.
            if (!Meant(at, ago, order == DoppelBot.DriveOrder.Over, out Vector3 point, out Transform target, out string name)) return;
            // The reply is built after VoiceDrive, so it reports the real outcome.
            bool got = who.VoiceDrive(order, point, target, back, text);
            // Said after the drive has been arranged:
            string dr = order == DoppelBot.DriveOrder.Over ? ": running over " : order == DoppelBot.DriveOrder.To ? ": driving to " : ": driving around ";
            Tell(whoName + (got ? dr + name + (back ? " and back" : "") : ": can't (no car it can get to)"));
            // The mark follows the target's position when there is one, otherwise the point that
            // was hit.
            if (got) Mark(target != null ? target.position : point, "▼ " + name);
        }

        /// <summary>Who or what an order is at: "me", a given name, "the " and a thing, or "that" (what is pointed at);
        /// given says whether it was named or pointed at.</summary>
        static string AtOf(List<string> rw, bool itIsHeld, out bool given)
        {
            // Tried in this order: "me" or "us", an exact given name, a near name, then the
            // longest listed thing whose words were all said. Failing all of those, the result is
            // "that".
            given = true;
            if (rw.Contains("me") || rw.Contains("us")) return "me";
            // A name anywhere in the order counts, so in "drive to henry" the target is Henry.
            foreach (string w in rw) foreach (string n in GivenNames()) if (string.Equals(n, w, StringComparison.OrdinalIgnoreCase)) return n;
            // A name said slightly wrong:
            foreach (string w in rw) { string near = NameIn(w); if (near != null) return near; }
            // A thing can be "that crate" as well as "that": the longest thing whose words were all said.
            List<string> wanted = new List<string>(things.Keys);
            // Longest first, so "wood crate" is tried before "crate" and wins when both words were
            // said.
            wanted.Sort((a, b) => b.Length.CompareTo(a.Length));
            foreach (string thing in wanted)
            {
                bool fits = true;
                foreach (string part in thing.Split(' '))
                {
                    bool ok = false;
                    foreach (string said in rw)
                    {
                        // A trailing "s" is dropped from said words longer than 4 letters, so
                        // "crates" matches "crate". Thing words of 5 letters or more also match at
                        // one edit.
                        string alone = said.Length > 4 && said.EndsWith("s", StringComparison.Ordinal) ? said.Substring(0, said.Length - 1) : said;
                        ok |= alone == part || said == part || (part.Length >= 5 && Apart(alone, part) <= 1);
                    }
                    fits &= ok;
                }
                if (fits) return "the " + thing;
            }
            // Says whether "that" was really meant. "it" counts only when the bot holds nothing,
            // because "throw it" then means what it holds.
            given = rw.Contains("that") || rw.Contains("this") || rw.Contains("there") || rw.Contains("here") || rw.Contains("those") || rw.Contains("one")
                || (!itIsHeld && rw.Contains("it"));
            return "that";
        }

        /// <summary>Level (no height).</summary>
        static Vector3 FlatOf(Vector3 v) => new Vector3(v.x, 0, v.z);

        /// <summary>Whether the text begins with a word; if so the text after it.</summary>
        static bool Starts(ref string text, string with)
        {
            // Ordinal comparison, so the match is exact in case and letters.
            if (!text.StartsWith(with, StringComparison.Ordinal)) return false;
            // The rest is trimmed, so the next word starts the returned text.
            text = text.Substring(with.Length).Trim();
            return true;
        }

        /// <summary>What an order is at, as a place and the thing it is: pointed at, a named thing, or you.</summary>
        static bool Meant(string words, float ago, bool toHit, out Vector3 point, out Transform target, out string what)
        {
            // Resolves in this order: you, a given name, a listed thing, then the pointing ray.
            // Each failure is reported with Tell before returning false.
            point = Vector3.zero;
            target = null;
            what = words;
            // Found once and used both to score listed things and to cast the ray.
            bool pointed = PointedAt(ago, out Vector3 pf, out Vector3 pw);
            Transform head = BoneLib.Player.Head;
            // You (never to be hit):
            if (words == "me")
            {
                // Refused when the order is to hit, or when you have no head to aim at.
                if (toHit || head == null) { Tell("Not at you"); return false; }
                target = head;
                point = head.position;
                what = "you";
                return true;
            }
            // A given name resolves to that entry's look transform, whether it is a bot, an NPC or
            // a zombie.
            Named named = Called(words);
            if (named != null)
            {
                target = named.look;
                point = named.look.position;
                what = named.name;
                return true;
            }
            string thing = words;
            // Leading words are removed one after another, so "the wood crate" looks up "wood
            // crate".
            foreach (string lead in new[] { "that ", "this ", "the " }) if (thing.StartsWith(lead, StringComparison.Ordinal)) thing = thing.Substring(lead.Length);
            if (things.TryGetValue(thing, out List<Transform> ts))
            {
                Transform best = null;
                float bestScore = float.MaxValue;
                foreach (Transform q in ts)
                {
                    if (q == null) continue;
                    float score;
                    // Pointing: the one nearest the line pointed along, never one behind; else the one nearest you:
                    if (pointed)
                    {
                        Vector3 v = q.position - pf;
                        float along = Vector3.Dot(v, pw);
                        // Things behind the pointer score 1000 plus their distance, so any thing
                        // in front wins. One 0.5 m off the line at 20 m scores 0.9.
                        score = along > 0 ? (v - pw * along).magnitude + along * 0.02f : 1000f + v.magnitude;
                    }
                    else
                        score = head != null ? (q.position - head.position).magnitude : 0;
                    // Without pointing, the thing nearest your head is chosen; with no head, every
                    // thing scores 0 and the first one in the list wins.
                    if (score < bestScore) { bestScore = score; best = q; }
                }
                if (best != null) { target = best; point = best.position; what = "the " + thing; return true; }
            }
            // Without a pointing sample or a ray hit, only "here" is settled, at your head;
            // anything else ends with a spoken reply.
            if (!(pointed && Ray(pf, pw, out RaycastHit hit)))
            {
                if (words == "here" && head != null) { point = head.position; what = "you"; return true; }
                Tell("Didn't see what you pointed at");
                return false;
            }
            point = hit.point;
            // A hit on any part of a named body targets that body's look transform.
            Named of = WhoseIs(hit.collider);
            if (of != null) { target = of.look; what = of.name; return true; }
            Rigidbody rb = hit.collider.attachedRigidbody;
            Poolee pooled = rb != null && !rb.isKinematic ? rb.GetComponentInParent<Poolee>() : null;
            // A loose spawned thing is targeted whole, by its spawned name.
            if (pooled != null) { target = pooled.transform; what = "the " + World.NameOf(pooled); return true; }
            // Otherwise only the point is given, so a wall hit 12.4 m away reads "there (12 m
            // off)".
            what = "there (" + hit.distance.ToString("0") + " m off)";
            return true;
        }

        /// <summary>
        /// Chosen when an order names no bot. It uses the same filters as OwnBots.
        /// </summary>
        static DoppelBot NearestOwnBot()
        {
            Transform head = BoneLib.Player.Head;
            DoppelBot best = null;
            float bestD = float.MaxValue;
            foreach (DoppelBot b in Doppel.All)
            {
                if (b.enemy || b.dead || b.Puppet || b.Head == null) continue;
                // Without a head, every distance is 0, so the first bot found wins unless another
                // is driving.
                float d = head != null ? (b.Head.position - head.position).magnitude : 0;
                // Subtracting 1000 puts any driving bot ahead of any walking one; between two
                // driving bots the nearer one still wins.
                if (b.DrivingNow) d -= 1000;   // a driving bot comes first
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        /// <summary>Says what was done (in the log, and out loud).</summary>
        static void Tell(string said)
        {
            // Setting told is how Act knows the order was answered, even when the answer is a
            // refusal.
            told = true;
            Log.Event("voice: " + said);
            try
            {
                // Speaking is wrapped in a catch, so a failure to speak does not stop the order.
                Mod.Say(said);
            }
            catch (Exception) { }
        }

        // (The bot's name, and where an order pointed, shown as words in the world.)
        static TextMeshPro nameLabel, markLabel;
        static TMP_FontAsset font;
        static float markUntil;
        static Vector3 markAt;
        static float nameSeenAt = -10f;

        /// <summary>
        /// Builds a TextMeshPro object that is world-sized at scale 1: a font size of 1 in a 4 by 1
        /// box, bottom-aligned so the text sits above its point.
        /// </summary>
        static TextMeshPro Label(string called)
        {
            GameObject go = new GameObject(called);
            // DontDestroyOnLoad keeps the label through scene loads; Stop is what destroys it.
            UnityEngine.Object.DontDestroyOnLoad(go);
            TextMeshPro tmp = go.AddComponent<TextMeshPro>();
            // A font is looked up once among all loaded font assets; the first non-null one is
            // kept for every later label.
            if (font == null)
                foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>()) if (f != null) { font = f; break; }
            if (font != null) tmp.font = font;
            tmp.fontSize = 1f;
            tmp.alignment = TextAlignmentOptions.Bottom;
            tmp.enableWordWrapping = false;
            tmp.richText = true;
            tmp.color = new Color(1f, 1f, 1f, 0.85f);
            tmp.rectTransform.sizeDelta = new Vector2(4f, 1f);
            return tmp;
        }

        /// <summary>
        /// Places a label at a point, turns its forward direction away from you, and scales it with
        /// distance so it stays readable.
        /// </summary>
        static void Put(TextMeshPro label, Vector3 at, Transform you)
        {
            label.transform.position = at;
            Vector3 away = at - you.position;
            // A label almost exactly at your head keeps its old rotation, because LookRotation
            // needs a non-zero direction.
            if (away.sqrMagnitude > 0.01f)
                label.transform.rotation = Quaternion.LookRotation(away.normalized, Vector3.up);
            // The scale is distance divided by 6, clamped to 0.3–25: 6 m gives 1, 60 m gives 10,
            // and 1 m gives 0.3.
            float h = Mathf.Clamp(away.magnitude / 6f, 0.3f, 25f);
            label.transform.localScale = Vector3.one * h;
        }

        /// <summary>The name of the bot (or person) pointed at, and the mark of the last order.</summary>
        static void ShowPointedName()
        {
            // Needs your head both to place labels and to turn them.
            Transform head = BoneLib.Player.Head;
            if (head == null) return;
            // What is pointed at:
            Named at = null;
            if (PointerNow(out Vector3 from, out Vector3 way))
            {
                float best = float.MaxValue;
                foreach (Named n in named.Values)
                {
                    if (n.look == null) continue;
                    Vector3 v = n.look.position - from;
                    float along = Vector3.Dot(v, way);
                    // Names closer than 0.5 m along the pointing line, or behind it, are ignored.
                    if (along < 0.5f) continue;
                    float d = (v - way * along).magnitude;       // distance from the line
                    // The cone widens with range: up to 20 m an entry may be 0.8 m off the line,
                    // and beyond that 4% of the range, for example 2 m at 50 m.
                    if (d > Mathf.Max(0.8f, along * 0.04f)) continue;
                    // The score adds 1% of the range, so when two names are equally far off the
                    // line the nearer one wins.
                    if (d + along * 0.01f < best) { best = d + along * 0.01f; at = n; }
                }
            }
            if (at != null)
            {
                if (nameLabel == null) nameLabel = Label("ValneLioVoiceName");
                nameLabel.text = at.name;
                nameLabel.gameObject.SetActive(true);
                // Shown 0.55 m above the entry's look transform.
                Put(nameLabel, at.look.position + Vector3.up * 0.55f, head);
                // The label stays 1.5 s after the pointer moves off, so a brief slip does not make
                // it flicker.
                nameSeenAt = Time.time;
            }
            else if (nameLabel != null && Time.time - nameSeenAt > 1.5f) nameLabel.gameObject.SetActive(false);
            if (markLabel != null)
            {
                // The mark is shown only until markUntil, and is moved to face you each frame
                // while it is visible.
                markLabel.gameObject.SetActive(Time.time < markUntil);
                if (Time.time < markUntil) Put(markLabel, markAt, head);
            }
        }

        /// <summary>Marks where an order was just pointed at (go, stand here, hit that).</summary>
        static void Mark(Vector3 at, string text)
        {
            // Mark is the only place the mark label is created, and ShowPointedName hides it once
            // its 3 s are over.
            if (markLabel == null) markLabel = Label("ValneLioVoiceMark");
            markLabel.text = text;
            // Raised 0.6 m, so the "▼" sits above the point it marks.
            markAt = at + Vector3.up * 0.6f;
            // Shown for 3 s; a newer order's mark replaces the older one.
            markUntil = Time.time + 3f;
        }

        // ---- Asking the bot's brain: not in this build. ----

        /// <summary>What is to be done on the game's thread, queued from others.</summary>
        static readonly ConcurrentQueue<Action> brainDone = new ConcurrentQueue<Action>();

        public static bool BrainThere => false;

        static void StartBrain() { }

        static bool ForBrain(string text) => false;

        static bool AskBrain(DoppelBot who, string text, float ago) => false;

        /// <summary>
        /// Drains the queue on the game thread each frame. Actions queued by the setup worker run
        /// here, where Unity objects and Mod.Say can be used.
        /// </summary>
        static void BrainUpdate()
        {
            while (brainDone.TryDequeue(out Action a)) a();
        }

        // ---- Fast voice: Whisper set up beside this game from files put in voice-engine/downloads. ----

        static bool settingUp;
        /// <summary>
        /// Prefix of an optional wheel; when it is present, Missing adds it to the wheels to
        /// install.
        /// </summary>
        const string NvidiaPackage = "nvidia_cublas_cu12-";

        /// <summary>
        /// Each prefix must match one .whl file in downloads; any that is missing is reported by
        /// its name.
        /// </summary>
        static readonly string[] Packages =
            { "faster_whisper-", "ctranslate2-", "numpy-", "tokenizers-", "huggingface_hub-", "av-", "tqdm-", "colorama-", "sounddevice-", "cffi-", "pycparser-" };

        /// <summary>
        /// Copied into small.en. model.bin is the file WhisperThere checks for.
        /// </summary>
        static readonly string[] ModelFiles = { "config.json", "model.bin", "tokenizer.json", "vocabulary.txt" };

        static string EngineDir => Path.Combine(Mod.Folder, "voice-engine");

        static string Downloads => Path.Combine(EngineDir, "downloads");

        /// <summary>
        /// Ready means the same as WhisperThere, including its tuning switch.
        /// </summary>
        public static bool FastVoiceReady => WhisperThere;

        /// <summary>Set Whisper up from the downloaded files (off the game's thread), then listen with it.</summary>
        public static void SetUpFastVoice()
        {
            // Once Whisper is usable, the button only says so.
            if (WhisperThere)
            {
                Mod.Say("Fast voice is ready - Doppel hears you with Whisper");
                return;
            }
            // settingUp is set and cleared only on the game thread, so a second press during setup
            // only gets the spoken reply.
            if (settingUp)
            {
                Mod.Say("Fast voice is being set up - wait for \"Fast voice is ready\"");
                return;
            }
            Directory.CreateDirectory(Downloads);
            // Checks the downloads before any work starts, so a partial set of files never begins
            // an install.
            List<string> missing = Missing(out string python, out List<string> wheels);
            if (missing.Count > 0)
            {
                Mod.Say("Fast voice: put these in BONELAB/UserData/DoppelV2/voice-engine/downloads (see the README): " + string.Join(", ", missing));
                MelonLogger.Msg("Doppel v2: fast voice files go here: " + Downloads + " - missing: " + string.Join(", ", missing));
                return;
            }
            // Set before the worker starts, so a press while it runs is answered by the check
            // above.
            settingUp = true;
            Mod.Say("Setting up fast voice - about a minute");
            // The unpacking runs off the game thread, so the game does not stall for the minute it
            // takes.
            Task.Run(() =>
            {
                string fail = null;
                try
                {
                    // An exception anywhere in Install is caught and reported once the queued
                    // action runs.
                    Install(python, wheels);
                }
                catch (Exception e)
                {
                    fail = e.Message;
                    MelonLogger.Warning("Doppel v2: fast voice setup stopped: " + e);
                }
                // Answered on the game's thread:
                brainDone.Enqueue(() =>
                {
                    // Cleared in the queued action, on the game thread, after the work is done.
                    settingUp = false;
                    // Checked again after installing, because WhisperThere needs both the
                    // interpreter and model.bin, so a silent gap in the install still reports
                    // failure.
                    if (fail != null || !WhisperThere)
                    {
                        Mod.Say("Fast voice setup did not work (" + (fail ?? "something is missing") + "). Check the files in voice-engine/downloads and press the button again.");
                        return;
                    }
                    Mod.Say("Fast voice is ready - Doppel hears you with Whisper now (the files in voice-engine/downloads can be deleted)");
                    // The Python script on disk does not match the one in use, so Start stops the
                    // PowerShell listener named in the pid file and starts the Python one.
                    Start();
                });
            });
        }

        /// <summary>What is missing from the downloads; the Python and the wheels found.</summary>
        static List<string> Missing(out string python, out List<string> wheels)
        {
            // Only file names are compared; folders in downloads are ignored.
            string[] files = Directory.GetFiles(Downloads).Select(f => Path.GetFileName(f)).ToArray();
            List<string> missing = new List<string>();
            // Any python-3.10 embeddable amd64 zip is accepted; the full name below is only what
            // is reported when none is found.
            python = files.FirstOrDefault(f => f.StartsWith("python-3.10") && f.EndsWith("-embed-amd64.zip"));
            if (python == null) missing.Add("python-3.10.11-embed-amd64.zip");
            wheels = new List<string>();
            foreach (string p in Packages)
            {
                string wheel = files.FirstOrDefault(f => f.StartsWith(p, StringComparison.OrdinalIgnoreCase) && f.EndsWith(".whl"));
                // A missing prefix is reported as, for example, "numpy (.whl)" for "numpy-".
                if (wheel == null) missing.Add(p.TrimEnd('-') + " (.whl)");
                else wheels.Add(wheel);
            }
            // The graphics card's library, if it was given:
            string nvidia = files.FirstOrDefault(f => f.StartsWith(NvidiaPackage, StringComparison.OrdinalIgnoreCase) && f.EndsWith(".whl"));
            // Not required; without it, the Python script falls back to running on the processor.
            if (nvidia != null) wheels.Add(nvidia);
            // Model files must be in downloads under these exact names.
            foreach (string m in ModelFiles) if (!files.Contains(m)) missing.Add(m);
            return missing;
        }

        /// <summary>Unpack Python and the wheels into voice-engine/python, and copy the model.</summary>
        static void Install(string python, List<string> wheels)
        {
            // Runs on the worker thread. An earlier python folder is deleted first, so the new
            // unpack does not mix with old files.
            string home = Path.Combine(EngineDir, "python");
            if (Directory.Exists(home)) Directory.Delete(home, true);
            // The embeddable zip becomes voice-engine/python, where WhisperPython looks first.
            ZipFile.ExtractToDirectory(Path.Combine(Downloads, python), home);
            // The embeddable Python reads its ._pth file for import paths. This one adds
            // Lib\site-packages and enables "import site", so the unpacked wheels can be imported.
            File.WriteAllText(Path.Combine(home, "python310._pth"), "python310.zip\n.\nLib\\site-packages\n\nimport site\n");
            string site = Path.Combine(home, "Lib", "site-packages");
            Directory.CreateDirectory(site);
            foreach (string wheel in wheels)
            {
                MelonLogger.Msg("Doppel v2: fast voice setup - " + wheel);
                // A wheel is a zip, so extracting it into site-packages installs it without pip;
                // overwriting is allowed where wheels share files.
                ZipFile.ExtractToDirectory(Path.Combine(Downloads, wheel), site, true);
            }
            // The graphics card's libraries beside the engine that loads them:
            string cublas = Path.Combine(site, "nvidia", "cublas", "bin");
            string ct2 = Path.Combine(site, "ctranslate2");
            if (Directory.Exists(cublas) && Directory.Exists(ct2))
                foreach (string dll in Directory.GetFiles(cublas, "*.dll"))
                    File.Copy(dll, Path.Combine(ct2, Path.GetFileName(dll)), true);
            // Copying the model into voice-engine/small.en means WhisperModel finds it once
            // WhisperHome points at the engine folder.
            string model = Path.Combine(EngineDir, "small.en");
            Directory.CreateDirectory(model);
            foreach (string m in ModelFiles)
                File.Copy(Path.Combine(Downloads, m), Path.Combine(model, m), true);
        }
    }
}
