/*
 * Pairs an unsigned instance number with a name, both settable later.
 */
namespace FunctionBlockDesigner
{
    public class InstanceNameItem
    {
        public string Name { get; set; }
        public uint Instance { get; set; }
        /// <summary>
        /// Stores both arguments as given, without null checks.
        /// </summary>
        public InstanceNameItem(uint uiInstance, string strName)
        {
            Instance = uiInstance;
            Name = strName;
        }
    }
}
