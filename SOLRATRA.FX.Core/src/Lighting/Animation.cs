/*
 * Custom lighting animation: an ID and a name over a list of Sequence objects, each holding LED
 * IDs and LightingAction steps. ToString walks that tree into an indented text dump.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRATRA.FX.Core.Lighting
{
    public sealed class Animation
    {
        public int ID { get; set; }
        public string Name { get; }
        public IList<Sequence> Sequence { get; set; }

        /// <summary>
        /// Name is get-only, so only this constructor can give it a value. Sequence stays null here
        /// until a caller assigns it.
        /// </summary>
        public Animation(int id, string name)
        {
            ID = id;
            Name = name;
        }

        /// <summary>
        /// Starts with an empty sequence list, ID 0 and no name.
        /// </summary>
        public Animation()
        {
            Sequence = new List<Sequence>();
        }

        /// <summary>
        /// Builds a header, a dashed underline as long as the header, then each sequence and its
        /// actions with tab indents. With ID 3 and name Wave the header is 34 characters. Any
        /// exception, such as one from a null Sequence, Actions or Color, turns the whole result
        /// into an empty string, while null LEDs print as nothing.
        /// </summary>
        public override string ToString()
        {
            string animationString = string.Empty;
            try
            {
                string header = $"Animation => ID={ID} Description={Name}";
                animationString += header + Environment.NewLine;
                animationString += new string('-', header.Length) + Environment.NewLine;

                foreach (var sequence in Sequence)
                {
                    animationString += "Sequence:" + Environment.NewLine;
                    animationString += $"\tIsLooped={sequence.IsLooped}" + Environment.NewLine;
                    animationString += $"\tPlayOnEvent={sequence.PlayOnEvent}" + Environment.NewLine;
                    // Each LED ID gets a trailing space, so [1, 2] gives "1 2 ".
                    string ledStr = sequence.LEDs?.Aggregate(string.Empty, (current, next) => current + next + " ") ?? string.Empty;
                    animationString += "\tLEDs:" + ledStr + Environment.NewLine;

                    animationString += Environment.NewLine;

                    foreach (var action in sequence.Actions)
                    {
                        animationString += "\tAction:" + Environment.NewLine;
                        animationString += $"\t\tEffect:{action.Effect}" + Environment.NewLine;
                        animationString += $"\t\tBrightness:{action.Brightness}" + Environment.NewLine;
                        animationString += $"\t\tDuration:{action.Duration}" + Environment.NewLine;
                        animationString += $"\t\tTempo:{action.Tempo}" + Environment.NewLine;
                        string colors = string.Empty;
                        foreach (var color in action.Color)
                        {
                            // Each color prints as eight hex digits, so 0xFF0000 becomes
                            // 0x00FF0000.
                            colors += $"0x{color:X8} ";
                        }
                        animationString += "\t\tColors:" + colors + Environment.NewLine;

                        animationString += Environment.NewLine;
                    }
                }
            }
            catch
            {
                animationString = string.Empty;
            }

            return animationString;
        }
    }
}
