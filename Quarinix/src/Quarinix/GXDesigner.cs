/*
 * Design-time designer that adds three context-menu verbs, each bound to a handler here. About and
 * Properties call methods named AboutBox and Properties on the designed component through
 * reflection, so they work with whatever type the component is. CheckForUpdates runs the common
 * auto-update checker. Every handler does nothing when no component is attached, and shows any
 * exception's message in a message box instead of letting it propagate.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;

namespace Quarinix
{
    /// <summary>
    /// verbs is left out of serialization; only the constructor builds it.
    /// </summary>
    [System.Serializable]
    class GXDesigner : ComponentFormPersisterDesigner
    {
        [System.NonSerialized]
        private System.ComponentModel.Design.DesignerVerbCollection verbs;
        public GXDesigner()
            : base()
        {
            // cleanup becomes true only after all three verbs are added. If any Add throws, the
            // finally block disposes the designer before the exception leaves the constructor.
            bool cleanup = false;
            try
            {
                verbs = new System.ComponentModel.Design.DesignerVerbCollection();
                verbs.Add(new System.ComponentModel.Design.DesignerVerb("About...", this.ShowAbout));
                verbs.Add(new System.ComponentModel.Design.DesignerVerb("Properties...", this.ShowProperties));
                verbs.Add(new System.ComponentModel.Design.DesignerVerb("Check for updates...", this.CheckForUpdates));
                cleanup = true;
            }
            finally
            {
                if (!cleanup)
                {
                    base.Dispose(true);
                }
            }
        }
        /// <summary>
        /// Each call returns the same collection that the constructor built.
        /// </summary>
        public override System.ComponentModel.Design.DesignerVerbCollection Verbs
        {
            get
            {
                return verbs;
            }
        }

        public void ShowAbout(object sender, EventArgs e)
        {
            if (Component != null)
            {
                try
                {
                    // With a null argument array, InvokeMember looks for a method named AboutBox
                    // that takes no arguments. A missing method raises MissingMethodException. An
                    // exception thrown inside AboutBox arrives wrapped in
                    // TargetInvocationException, so the message box shows the wrapper's message.
                    Component.GetType().InvokeMember(
                        "AboutBox",
                        BindingFlags.InvokeMethod,
                        System.Type.DefaultBinder,
                        Component,
                        null,
                        System.Threading.Thread.CurrentThread.CurrentCulture);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        public void ShowProperties(object sender, EventArgs e)
        {
            object[] args = null;
            if (Component != null)
            {
                try
                {
                    args = new object[1];
                    // The base designer's ParentComponent is passed as the only argument to the
                    // component's Properties method.
                    args[0] = ParentComponent;
                    Component.GetType().InvokeMember(
                        "Properties",
                        BindingFlags.InvokeMethod,
                        System.Type.DefaultBinder,
                        Component,
                        args,
                        System.Threading.Thread.CurrentThread.CurrentCulture);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }
        public void CheckForUpdates(object sender, EventArgs e)
        {
            Quarinix.Common.GXAutoUpdate update = null;
            if (Component != null)
            {
                try
                {
                    // A new GXAutoUpdate is created on each click, and IntPtr.Zero is passed as
                    // its window handle argument.
                    update = new Quarinix.Common.GXAutoUpdate();
                    update.CheckUpdates(System.IntPtr.Zero);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }
    }
}
