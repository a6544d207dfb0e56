/*
 * Adds the mzpaint console command, which runs on the client and prints the text returned by
 * MzPaint.Report. Each line of that text goes to the console as its own output line. Any exception
 * thrown while building the report is shown as one line starting with the command name, so it does
 * not escape Execute.
 */
using System;
using System.Collections.Generic;

namespace BriteNor
{
    public class ConsoleCmdPellavioPaint : ConsoleCmdAbstract
    {
        public override bool IsExecuteOnClient
        {
            get { return true; }
        }

        public override string[] getCommands()
        {
            return new string[] { "mzpaint" };
        }

        public override string getDescription()
        {
            return "Pellavio paint: what the paint slots hold and what the vehicle's materials carry.";
        }

        public override string getHelp()
        {
            return "mzpaint   the vehicle you are in (else the nearest paintable Pellavio vehicle within 15 m): slots, colour and finish per zone, and the finish values read back from the painted materials";
        }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            SdtdConsole console = SdtdConsole.Instance;
            try
            {
                // The report arrives as one string, and splitting it on '\n' sends each of its
                // lines to the console separately.
                string[] lines = MzPaint.Report().Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    console.Output(lines[i]);
                }
            }
            catch (Exception ex)
            {
                console.Output("mzpaint: " + ex.Message);
            }
        }
    }
}
