/*
 * Holds one action read from Actions.xml. Its numeric ID keys the action table and fixes execution
 * order. Its name appears in logs, its handler type name is created by reflection, and a flag says
 * whether it applies to local installs.
 */
namespace Melsatia.Installer
{
    /// <summary>
    /// structure for a action entry
    /// </summary>
    public class ActionsEntry
    {
        private int id;
        private string name;
        private string handler;

        /// <summary>
        /// Stays false when the element is absent; GetActionsEntry sets it true when the text
        /// cannot be parsed.
        /// </summary>
        private bool validInLocalInstallation;

        public int ID
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public string Handler
        {
            get
            {
                return handler;
            }
            set
            {
                handler = value;
            }
        }

        public bool ValidInLocalInstallation
        {
            get
            {
                return validInLocalInstallation;
            }
            set
            {
                validInLocalInstallation = value;
            }
        }
    }
}
