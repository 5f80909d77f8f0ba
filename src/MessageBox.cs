/*
 * Declares a fixed 500 by 500 window type for messages, with Buttons and Result enums. Show itself
 * only prints the text to the console.
 */
using GraphicsManager;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Common.Input;
using OpenTK.Windowing.Desktop;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Updater
{
    internal class MessageBox : GameWindow
    {
        /// <summary>
        /// Static settings shared by every instance: fixed border, OpenGL 3.2 context, started
        /// focused.
        /// </summary>
        private static readonly NativeWindowSettings Settings = new()
                                                                {
	                                                                Title      = "Messsage", Size = new Vector2i(500, 500),
	                                                                WindowBorder = WindowBorder.Fixed,
	                                                                APIVersion = new Version(3, 2), StartFocused = true
                                                                };
        private static readonly GameWindowSettings GWS = new();
        private MessageBox() : base(GWS, Settings) {}
        public enum Buttons
        {
	        YesNo,
	        Ok
        }

        public enum Result
        {
	        Yes,
	        No,
	        Ok
        }

        /// <summary>
        /// Writes Text to standard output and returns 0 whatever buttons is. Nothing is displayed
        /// or waited for.
        /// </summary>
        public static int Show(string Text, Buttons buttons = Buttons.Ok)
        {
	        Console.WriteLine(Text);
	        return 0;
        }
    }
}
