using System;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;

namespace ResultProcessingToolData
{
    static class Program
    {
        // Starts the utility as its window would: the engine, a parent form, the profiles and the default profile.
        [STAThread]
        static void Main()
        {
            Engine engine = new EngineClass();
            Form form = new Form();
            ProfileCollection profiles = new ProfileCollection(form, engine, null, null);
            profiles.MaximumConcurrency = Environment.ProcessorCount;
            profiles.DefaultCallbacksFile = new CallbacksFile(engine, string.Empty);
            profiles.InsertNew(null, null).Active = true;
            Application.Run(form);
        }
    }
}
