/*
 * Interprets one typed line against a GameScene, steps the frame loop, and returns the text of
 * every active UI Text. Execute splits the line into words and handles "frames", "press" or a
 * reflection call. It then waits while the network client is busy and always appends the visible
 * text, even after an error. Call finds the named object through GameScene.Find and tries public
 * instance methods whose parameters accept the words; only when none fits does it read or set a
 * public field or property. TryConvert turns words into numbers, enums, Loc pairs, card and tile
 * indexes, scene objects and comma-separated arrays or lists.
 */
using Calvabex.GemRush;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Runs one typed line: `&lt;object&gt; &lt;Method&gt; [args]` calls that public method on that scene
    /// object, as a wired button would (a public field or property is set, or shown, the same way);
    /// `press &lt;Action&gt;` holds a Rewired button down for one frame; `frames N` steps N frames. Every
    /// other line also steps a few frames. Answers what is visible afterwards.
    /// </summary>
    public class HostShell
    {
        /// <summary>
        /// Frames are stepped after every press or call and again after the network wait, so one
        /// such line steps at least 20 frames unless play quits.
        /// </summary>
        const int framesPerLine = 10;
        /// <summary>Longest real time a line waits for the network client's answers.</summary>
        const float networkWaitSeconds = 10f;

        readonly GameScene scene;

        public HostShell(GameScene scene)
        {
            this.scene = scene;
        }

        /// <summary>
        /// A failing line does not throw: any exception inside the try becomes a line starting with
        /// "!", and the visible text is appended after it either way.
        /// </summary>
        public string Execute(string line)
        {
            var output = new StringBuilder();
            try
            {
                var words = Split(line);
                // A blank line returns an empty string at once, with no frames stepped and no
                // visible text listed.
                if (words.Count == 0)
                {
                    return "";
                }
                // "frames 5" steps 5 frames here and at least 10 more in WaitForNetwork. A missing
                // or unparsable count throws, is reported like any other error, and steps no
                // frames.
                if (words[0] == "frames")
                {
                    Run(int.Parse(words[1]));
                }
                else if (words[0] == "press")
                {
                    Rewired.ReInput.players.GetPlayer(0).Press(words[1]);
                    Run(framesPerLine);
                }
                else
                {
                    // Any other first word is an object name and needs a second word, so a lone
                    // word fails at words[1]. A void method or a set returns null, which means
                    // only reads and methods with a value print "= ".
                    object result = Call(words[0], words[1], words.Skip(2).ToList());
                    if (result != null)
                    {
                        output.AppendLine("= " + Show(result));
                    }
                    Run(framesPerLine);
                }
                // Skipped when the line throws, so a failed line steps no further frames.
                WaitForNetwork();
            }
            catch (Exception e)
            {
                // method.Invoke wraps the called code's exception in TargetInvocationException;
                // unwrapping it reports the game's own exception type and message.
                var inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                output.AppendLine("! " + inner.GetType().Name + ": " + inner.Message);
            }
            output.Append(Visible());
            return output.ToString();
        }

        /// <summary>
        /// Steps frames; while the network client has a request out, each frame also gives it a
        /// millisecond of real time, so answers come back within a few frames as they would in a
        /// game running in real time.
        /// </summary>
        void Run(int frames)
        {
            // The loop stops early once the frame loop asks to quit, so fewer than the requested
            // frames may run.
            for (int i = 0; i < frames && !FrameLoop.QuitRequested; i++)
            {
                FrameLoop.Step();
                // The 1 ms sleep happens only while Busy, so an idle network client adds no real
                // time.
                if (scene.networkManager.Busy)
                {
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// Steps frames, at real-time pace, until the network client's answers are in.
        /// </summary>
        void WaitForNetwork()
        {
            // Each pass sleeps 5 ms before stepping, so at most about 2000 frames fit in the 10
            // seconds. After that the line carries on even if Busy is still set, and Run adds
            // framesPerLine more frames.
            var until = DateTime.UtcNow.AddSeconds(networkWaitSeconds);
            while (scene.networkManager.Busy && DateTime.UtcNow < until && !FrameLoop.QuitRequested)
            {
                Thread.Sleep(5);
                FrameLoop.Step();
            }
            Run(framesPerLine);
        }

        /// <summary>
        /// The text of every active UI Text, one a line, after its object's name.
        /// </summary>
        public static string Visible()
        {
            var sb = new StringBuilder();
            // FindObjectsOfType returns only active objects; the test below also drops disabled
            // components and Texts with no text.
            foreach (Text text in UnityEngine.Object.FindObjectsOfType<Text>())
            {
                if (text.enabled && text.gameObject.activeInHierarchy && !string.IsNullOrEmpty(text.text))
                {
                    // Line breaks become " / " so each Text stays on one output line, for example
                    // "gameplayBasics: Each turn, move up to 3 rooms through built doors. / Build
                    // a door ...".
                    sb.Append(text.gameObject.name).Append(": ").AppendLine(text.text.Replace("\n", " / "));
                }
            }
            return sb.ToString();
        }

        object Call(string objectName, string memberName, List<string> args)
        {
            // Find returns every component of the object, so the member is looked for on each
            // component in turn.
            var targets = scene.Find(objectName);
            if (targets.Count == 0)
            {
                throw new ArgumentException("No object named " + objectName);
            }
            foreach (var target in targets)
            {
                // Methods come first. The first public instance method, inherited ones included,
                // whose name matches ignoring case and whose parameters accept the words wins;
                // overloads are tried in the order reflection lists them.
                foreach (var method in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => string.Equals(m.Name, memberName, StringComparison.OrdinalIgnoreCase)))
                {
                    object[] values;
                    if (TryConvertAll(method.GetParameters(), args, out values))
                    {
                        return method.Invoke(target, values);
                    }
                }
            }
            // Reached only when no method fits. With no words a public field or property is read,
            // with one word it is set if the word converts, and with more words the member is
            // passed over.
            foreach (var target in targets)
            {
                var field = target.GetType().GetField(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                var property = target.GetType().GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                Type type = field != null ? field.FieldType : property != null ? property.PropertyType : null;
                if (type == null)
                {
                    continue;
                }
                if (args.Count == 0)
                {
                    return field != null ? field.GetValue(target) : property.GetValue(target);
                }
                object value;
                if (args.Count == 1 && TryConvert(type, args[0], out value))
                {
                    if (field != null)
                    {
                        field.SetValue(target, value);
                    }
                    else
                    {
                        property.SetValue(target, value);
                    }
                    return null;
                }
            }
            // The message repeats the words joined by spaces, so it shows exactly what could not
            // be matched.
            throw new ArgumentException(string.Format("{0} has no public {1} taking ({2})", objectName, memberName, string.Join(" ", args)));
        }

        bool TryConvertAll(ParameterInfo[] parameters, List<string> args, out object[] values)
        {
            // values is allocated before any check so the out parameter is set even when the
            // method is rejected.
            values = new object[parameters.Length];
            // Too many words, or fewer than the required parameters, rule the method out. Trailing
            // optional parameters take their defaults, so for (int a, int b = 2) the word "5"
            // gives [5, 2].
            if (args.Count > parameters.Length || args.Count < parameters.Count(p => !p.IsOptional))
            {
                return false;
            }
            for (int i = 0; i < parameters.Length; i++)
            {
                if (i >= args.Count)
                {
                    values[i] = parameters[i].DefaultValue;
                }
                else if (!TryConvert(parameters[i].ParameterType, args[i], out values[i]))
                {
                    return false;
                }
            }
            return true;
        }

        bool TryConvert(Type type, string word, out object value)
        {
            value = null;
            var inv = CultureInfo.InvariantCulture;
            // Nullable types convert as their underlying type, so int? accepts "3"; no word
            // produces null.
            type = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (type == typeof(string)) { value = word; return true; }
                // Invariant culture fixes number formats, so "0.5" parses as a float whatever the
                // machine's locale.
                if (type == typeof(int)) { value = int.Parse(word, inv); return true; }
                if (type == typeof(long)) { value = long.Parse(word, inv); return true; }
                if (type == typeof(float)) { value = float.Parse(word, inv); return true; }
                // bool.Parse accepts "true" or "false" in any case. Enum.Parse below is told to
                // ignore case and also takes numbers.
                if (type == typeof(bool)) { value = bool.Parse(word); return true; }
                if (type.IsEnum) { value = Enum.Parse(type, word, true); return true; }
                if (type == typeof(Loc))
                {
                    // A Loc is written "x,y": "3,4" gives Loc(3, 4), while "3" or "3,4,5" is
                    // rejected. A space after the comma needs quotes, or the split makes it two
                    // words.
                    var xy = word.Split(',');
                    if (xy.Length != 2) return false;
                    value = new Loc(int.Parse(xy[0], inv), int.Parse(xy[1], inv));
                    return true;
                }
                // Cards and room tiles are picked by their index in the deck. An index out of
                // range throws ArgumentOutOfRangeException, an ArgumentException, which the catch
                // below turns into false.
                if (type == typeof(Card)) { value = Cards.deck[int.Parse(word, inv)]; return true; }
                if (type == typeof(RoomTile)) { value = RoomTiles.deck[int.Parse(word, inv)]; return true; }
                // A GameObject argument names a scene object; a Component argument is the first
                // component of the parameter's type on that object.
                if (type == typeof(GameObject))
                {
                    var found = scene.Find(word);
                    if (found.Count == 0) return false;
                    value = found[0].gameObject;
                    return true;
                }
                if (typeof(Component).IsAssignableFrom(type))
                {
                    value = scene.Find(word).FirstOrDefault(c => type.IsInstanceOfType(c));
                    return value != null;
                }
                // Arrays and one-argument generic types are tried as comma-separated lists, and
                // each word is converted by recursion, so "0,5" for Card[] gives deck[0] and
                // deck[5]. Because commas split first, a list of Loc cannot be written.
                Type element = type.IsArray ? type.GetElementType()
                    : type.IsGenericType && type.GetGenericArguments().Length == 1 ? type.GetGenericArguments()[0] : null;
                // This test passes for T[] and for interfaces an array satisfies, such as
                // IEnumerable<T> or IList<T>. A List<T> parameter fails it and falls to the next
                // branch.
                if (element != null && type.IsAssignableFrom(element.MakeArrayType()))
                {
                    var parts = word.Split(',');
                    var array = Array.CreateInstance(element, parts.Length);
                    for (int i = 0; i < parts.Length; i++)
                    {
                        object part;
                        if (!TryConvert(element, parts[i], out part)) return false;
                        array.SetValue(part, i);
                    }
                    value = array;
                    return true;
                }
                if (element != null && type.IsAssignableFrom(typeof(List<>).MakeGenericType(element)))
                {
                    object array;
                    // The words are converted to a T[] first and then copied into a new List<T>
                    // through its collection constructor.
                    if (!TryConvert(element.MakeArrayType(), word, out array)) return false;
                    value = Activator.CreateInstance(typeof(List<>).MakeGenericType(element), array);
                    return true;
                }
            }
            catch (FormatException) { }
            catch (ArgumentException) { }
            catch (OverflowException) { }
            // Unsupported types and the caught parse errors return false, so Call moves on to the
            // next method or member; any other exception propagates.
            return false;
        }

        static string Show(object result)
        {
            // A string is an IEnumerable of chars, so it is tested first and shown whole; other
            // collections are joined with ", ".
            if (result is string || !(result is IEnumerable))
            {
                return result.ToString();
            }
            return string.Join(", ", ((IEnumerable)result).Cast<object>());
        }

        /// <summary>
        /// Words split at spaces; "double quotes" keep spaces, and "" is an empty word.
        /// </summary>
        static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                // A quote toggles quoting and marks a word as started, so a"b c" yields the single
                // word ab c. An unclosed quote keeps the rest of the line in one word.
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    // Runs of whitespace produce no extra words, because any stays false until a
                    // character or a quote arrives.
                    if (any) words.Add(word.ToString());
                    word.Clear();
                    any = false;
                }
                else { word.Append(c); any = true; }
            }
            if (any) words.Add(word.ToString());
            return words;
        }
    }
}
