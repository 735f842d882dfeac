using System;
using System.Runtime.InteropServices;

namespace CalvaVo.DllImports
{
    /// <summary>
    /// Wraps the native LipsyncPlugin library: Load binds its exports and creates one native
    /// instance, each Lipsync component gets its own processor from it, and Unload or Dispose
    /// destroys the instance and frees the library in that order.
    /// </summary>
    /// <remarks>
    /// C exports (cdecl):
    ///   void*   CreateLipsync(void);
    ///   void    DestroyLipsync(void* lipsync);
    ///   void*   CreateLipsyncProcessor(void* lipsync);
    ///   void    DestroyLipsyncProcessor(void* processor);
    ///   int32_t LipsyncProcess(void* processor, const int16_t* pcm, int32_t count, float* visemes, int32_t visemeCount);
    /// pcm is interleaved 16-bit stereo at 48 kHz and count the number of int16 values in it.
    /// LipsyncProcess returns 1 when it wrote a new viseme frame of visemeCount floats, else 0.
    /// </remarks>
    public class LipsyncPlugin : Plugin, IDisposable
    {
        // Plugin name
        private const string pluginName = "LipsyncPlugin";

        /// <summary>
        /// Length of a viseme frame; Lipsync skips element 0 and reads elements 1-13.
        /// </summary>
        private const int VisemeCount = 15;

        // Delegate declaration
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CreateLipsyncDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DestroyLipsyncDelegate(IntPtr lipsync);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr CreateLipsyncProcessorDelegate(IntPtr lipsync);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DestroyLipsyncProcessorDelegate(IntPtr processor);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int LipsyncProcessDelegate(IntPtr processor, short[] pcm, int count, [Out] float[] visemes, int visemeCount);

        // Delegate instances
        private LipsyncPlugin.CreateLipsyncDelegate CreateLipsync;
        private LipsyncPlugin.DestroyLipsyncDelegate DestroyLipsync;
        private LipsyncPlugin.CreateLipsyncProcessorDelegate CreateProcessor;
        private LipsyncPlugin.DestroyLipsyncProcessorDelegate DestroyProcessor;
        private LipsyncPlugin.LipsyncProcessDelegate LipsyncProcess;

        /// <summary>
        /// One native processor. Process runs on the audio thread and Dispose on the UI thread,
        /// so both take the same lock.
        /// </summary>
        public class Processor : IDisposable
        {
            private readonly LipsyncPlugin _plugin;
            private IntPtr _processor;
            private readonly object _lock = new object();

            internal Processor(LipsyncPlugin plugin, IntPtr processor)
            {
                _plugin = plugin;
                _processor = processor;
            }

            /// <summary>
            /// Returns a new viseme frame, or null when the processor has none yet or is disposed.
            /// </summary>
            public float[] Process(short[] pcm, int count)
            {
                lock (_lock)
                {
                    if (_processor == IntPtr.Zero)
                        return null;

                    float[] visemes = new float[VisemeCount];
                    return _plugin.LipsyncProcess(_processor, pcm, count, visemes, visemes.Length) != 0 ? visemes : null;
                }
            }

            public void Dispose()
            {
                lock (_lock)
                {
                    if (_processor == IntPtr.Zero)
                        return;

                    _plugin.DestroyProcessor(_processor);
                    _processor = IntPtr.Zero;
                }
            }
        }

        public LipsyncPlugin() : base()
        {
        }

        /// <summary>
        /// Returns null when the plugin has no native instance or the native call creates no
        /// processor.
        /// </summary>
        public Processor CreateLipsyncProcessor()
        {
            if (pluginInstance == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "Lipsync instance is not created.");
                return null;
            }

            IntPtr processor = CreateProcessor(pluginInstance);
            if (processor == IntPtr.Zero)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "Failed to create Lipsync processor.");
                return null;
            }

            return new Processor(this, processor);
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The instance is destroyed while its module is still loaded, then the library is freed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && pluginInstance != IntPtr.Zero)
            {
                if (DestroyLipsync != null)
                {
                    DestroyLipsync(pluginInstance);
                }
                pluginInstance = IntPtr.Zero;

                if (hModule != IntPtr.Zero)
                {
                    Interop.FreeLibrary(hModule);
                    hModule = IntPtr.Zero;
                }
            }
        }
        #endregion

        /// <summary>
        /// A missing library returns false, a library lacking any required export throws, and a
        /// failed or null instance creation returns false.
        /// </summary>
        public override bool Load()
        {
            hModule = Interop.LoadLibrary(pluginName);

            if (hModule == IntPtr.Zero)
                return false;

            CreateLipsync = Interop.GetDelegate<CreateLipsyncDelegate>(hModule, "CreateLipsync");
            DestroyLipsync = Interop.GetDelegate<DestroyLipsyncDelegate>(hModule, "DestroyLipsync");
            CreateProcessor = Interop.GetDelegate<CreateLipsyncProcessorDelegate>(hModule, "CreateLipsyncProcessor");
            DestroyProcessor = Interop.GetDelegate<DestroyLipsyncProcessorDelegate>(hModule, "DestroyLipsyncProcessor");
            LipsyncProcess = Interop.GetDelegate<LipsyncProcessDelegate>(hModule, "LipsyncProcess");

            // Make sure all delegates are valid
            if (CreateLipsync == null || DestroyLipsync == null || CreateProcessor == null ||
                DestroyProcessor == null || LipsyncProcess == null)
            {
                Interop.FreeLibrary(hModule);
                hModule = IntPtr.Zero;
                throw new Exception("Failed to find required functions in plugin: " + pluginName);
            }

            // Create the plugin instance
            try
            {
                pluginInstance = CreateLipsync();
            }
            catch (Exception ex)
            {
                Utilities.Logger.Log(Utilities.MessageType.Error, "Failed to create Lipsync instance: " + ex.Message);
                return false;
            }

            return pluginInstance != IntPtr.Zero;
        }

        public override void Unload()
        {
            Dispose(disposing: true);
        }

        public override bool Configure(string config = null)
        {
            return true;
        }
    }
}
