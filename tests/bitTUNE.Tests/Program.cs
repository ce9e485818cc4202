/*
 * Starts the program as Main would, on a background STA thread, and waits for the FrmMain window
 * to exist. Before that it resets Module1's public statics and sets BITPLAY_DEVICE to the
 * requested device state. The other members reach the form's private fields and methods by
 * reflection, and run control reads and handler calls on the form's own thread through Invoke or
 * BeginInvoke. Parallel runs are off for the assembly because every test shares these statics, the
 * environment variable and Application.OpenForms.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Windows.Forms;
using bitTUNE;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace bitTUNE.Tests
{
    /// <summary>
    /// Runs the program as Main starts it, on its own STA thread, with the stand-in device in the
    /// given state, and reaches into the running form.
    /// </summary>
    internal sealed class Program : IDisposable
    {
        public readonly FrmMain Form;
        private readonly Thread thread;

        public Program(string device)
        {
            // A fresh process starts with Module1's globals cleared.
            foreach (FieldInfo field in typeof(Module1).GetFields(BindingFlags.Static | BindingFlags.Public).Where(f => !f.FieldType.IsPointer))
            {
                // Value types get their default (0, false or IntPtr.Zero) and reference types get
                // null; pointer fields are left as they are.
                field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
            Environment.SetEnvironmentVariable("BITPLAY_DEVICE", device);
            // Runs in the background so that a form that never closes cannot keep the test process
            // alive.
            this.thread = new Thread(Module1.Main) { IsBackground = true };
            this.thread.SetApartmentState(ApartmentState.STA);
            this.thread.Start();
            // The window handle must exist before Invoke can run anything on the form's thread.
            this.Form = WaitFor(() => Application.OpenForms.OfType<FrmMain>().FirstOrDefault(f => f.IsHandleCreated));
        }

        /// <summary>
        /// Polls every 20 ms until value returns something other than default(T). That makes it
        /// work both for conditions, which it waits to become true, and for lookups, which it waits
        /// to become non-null. It fails the test once the given seconds pass.
        /// </summary>
        public static T WaitFor<T>(Func<T> value, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            T result;
            while (Equals(result = value(), default(T)))
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(20);
            }
            return result;
        }

        public T Get<T>(string name)
        {
            return (T)typeof(FrmMain).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this.Form);
        }

        /// <summary>
        /// Reads a pointer field; Mono's reflection cannot box one.
        /// </summary>
        public unsafe byte* Pointer(string name)
        {
            FieldInfo field = typeof(FrmMain).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
            // The method is owned by FrmMain and skips visibility checks, so it may load the
            // private field. It returns the pointer as an IntPtr of the same width and pushes the
            // form argument only for an instance field.
            DynamicMethod read = new DynamicMethod("read", typeof(IntPtr), new[] { typeof(FrmMain) }, typeof(FrmMain), true);
            ILGenerator il = read.GetILGenerator();
            if (!field.IsStatic)
            {
                il.Emit(OpCodes.Ldarg_0);
            }
            il.Emit(field.IsStatic ? OpCodes.Ldsfld : OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ret);
            return (byte*)((Func<FrmMain, IntPtr>)read.CreateDelegate(typeof(Func<FrmMain, IntPtr>)))(this.Form);
        }

        public object Call(string method, params object[] arguments)
        {
            // Invoke blocks until the method returns, so handlers that open a modal box go through
            // Press instead.
            return this.Form.Invoke(new Func<object>(() => typeof(FrmMain).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this.Form, arguments)));
        }

        public string Text(string control)
        {
            object item = this.Get<object>(control);
            // ToolStripItem does not derive from Control, so each kind is read through its own
            // Text property.
            return (string)this.Form.Invoke(new Func<string>(() => item is ToolStripItem ? ((ToolStripItem)item).Text : ((Control)item).Text));
        }

        public bool Enabled(string control)
        {
            Control item = this.Get<Control>(control);
            return (bool)this.Form.Invoke(new Func<bool>(() => item.Enabled));
        }

        /// <summary>
        /// Answers the message box with this caption, as a user would.
        /// </summary>
        public void Answer(string caption, DialogResult answer)
        {
            // Setting DialogResult on a modal form closes it, as a button press would. Waiting for
            // the box to hide makes the next step start only after it is gone.
            Form box = WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption && f.Visible));
            box.Invoke(new Action(() => box.DialogResult = answer));
            WaitFor(() => !box.Visible);
        }

        /// <summary>
        /// Presses a button whose handler shows a message box, without waiting for it.
        /// </summary>
        public void Press(string handler)
        {
            this.Form.BeginInvoke(new Action(() => typeof(FrmMain).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this.Form, new object[] { null, EventArgs.Empty })));
        }

        public void Dispose()
        {
            // Invoke on a disposed form would throw. Join then waits for Application.Run to return
            // on the program's thread.
            if (!this.Form.IsDisposed)
            {
                this.Form.Invoke(new Action(this.Form.Close));
            }
            this.thread.Join();
            Thread.Sleep(50);
        }
    }
}
