/*
 * Device-defined animation whose ID, name and capabilities are fixed at construction, with
 * settable values layered on top: LEDs, colors, brightness, tempo, duration, direction, angle and
 * a preview made of Sequence objects. ToString renders the current settings as text.
 */
using SOLRATRA.FX.Core.Constant;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRATRA.FX.Core.Lighting
{
    public sealed class PredefinedAnimation
    {
        public int ID { get; }
        public string Name { get; }
        public AnimationCapabilities Capabilities { get; }
        public PlayOnEvent PlayOnEvent { get; set;}
        public IList<int> LEDs { get; set; }
        public int Brightness { get; set; }
        public int Tempo { get; set; }
        public int Duration { get; set; }
        public uint[] Colors { get; set; }
        public Direction Direction { get; set; }
        public int Angle { get; set; }
        public IList<Sequence> Preview { get; set; }

        /// <summary>
        /// Direction, Angle and Preview start from the arguments. LEDs and Colors stay null, and
        /// the int settings stay 0, until assigned.
        /// </summary>
        public PredefinedAnimation(int id, string name, AnimationCapabilities capabilities, Direction direction,
                                   int angle, IList<Sequence> preview)
        {
            ID = id;
            Name = name;
            Capabilities = capabilities;
            Direction = direction;
            Angle = angle;
            Preview = preview;
        }

        /// <summary>
        /// Prints a header, a dashed underline of equal length and one line per setting. Null LEDs
        /// or Colors print as empty text rather than failing.
        /// </summary>
        public override string ToString()
        {
            string animationString = string.Empty;
            try
            {
                // Each LED ID is followed by a space, so [4, 7] gives "4 7 ".
                string ledStr = LEDs?.Aggregate(string.Empty, (current, next) => current + next + " ") ?? string.Empty;
                // Colors print in decimal here, so 0xFF0000 shows as 16711680, unlike the hex dump
                // in Animation.ToString.
                string colorStr = Colors?.Aggregate(string.Empty, (current, next) => current + next + " ") ?? string.Empty;

                string header = $"Animation => ID={ID} Description={Name}";
                animationString += header + Environment.NewLine;
                animationString += new string('-', header.Length) + Environment.NewLine;

                animationString += $"PlayOnEvent: {PlayOnEvent}" + Environment.NewLine;
                animationString += "LEDs: " + ledStr + Environment.NewLine;
                animationString += "Colors: " + colorStr + Environment.NewLine;
                animationString += $"Brightness: {Brightness}" + Environment.NewLine;
                animationString += $"Tempo: {Tempo}" + Environment.NewLine;
                animationString += $"Duration: {Duration}" + Environment.NewLine;
                animationString += $"Direction: {Direction}" + Environment.NewLine;
                animationString += $"Angle: {Angle}" + Environment.NewLine;
            }
            catch
            {
                animationString = string.Empty;
            }

            return animationString;
        }
    }
}
