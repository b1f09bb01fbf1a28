using System.ComponentModel.Design;

namespace Quarinix
{
    /// <summary>
    /// Designer that only accepts a top-level Form as the root component of the design surface.
    /// </summary>
    class ComponentFormPersisterDesigner : ComponentDesigner
    {
        public override void Initialize(System.ComponentModel.IComponent component)
        {
            // Call base class's Initialize.
            base.Initialize(component);

            // Retrieve the designer host.
            IDesignerHost host = (IDesignerHost)GetService(typeof(IDesignerHost));

            // Retrieve the root component as a form.
            System.Windows.Forms.Form f = (System.Windows.Forms.Form)host.RootComponent;

            // If there is no form, throw an exception.
            if (f == null)
            {
                // Only a missing root gives null here: a root that is not a Form throws
                // InvalidCastException on the cast above.
                throw new Quarinix.Common.GXException("A Form host must be a top-level form.", null);
            }
        }
    }
}
