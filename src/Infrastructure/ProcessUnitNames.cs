/*
 * Uses a fixed set of shared instances instead of an enum. Each special unit name is one static
 * object, so code can compare units by reference while keeping the exact configuration string in
 * Name.
 */
namespace Alsaren.DataManager.Infrastructure
{
    /// <summary>
    /// Names of the process units that the data layer treats specially, as the process
    /// configuration names them.
    /// </summary>
    public sealed class ProcessUnitNames
    {
        public static readonly ProcessUnitNames DopDisp = new ProcessUnitNames("DopDisp");
        public static readonly ProcessUnitNames DopTraceDisp = new ProcessUnitNames("DopTraceDisp");
        public static readonly ProcessUnitNames FlowActivitor = new ProcessUnitNames("FlowActivitor");
        public static readonly ProcessUnitNames FlowMAMModeDisp = new ProcessUnitNames("FlowMAMModeDisp");
        public static readonly ProcessUnitNames MAMModeDisp = new ProcessUnitNames("MAMModeDisp");
        public static readonly ProcessUnitNames MModeDisp = new ProcessUnitNames("MModeDisp");
        public static readonly ProcessUnitNames PWVModeDisp = new ProcessUnitNames("PWVModeDisp");
        public static readonly ProcessUnitNames StrainRateModeDisp = new ProcessUnitNames("StrainRateModeDisp");
        public static readonly ProcessUnitNames ThreeDDisp = new ProcessUnitNames("ThreeDDisp");
        public static readonly ProcessUnitNames TraceDisp = new ProcessUnitNames("TraceDisp");

        /// <summary>
        /// Because the constructor is private, the ten static fields are the only instances that
        /// can exist, so comparing by reference is the same as comparing names.
        /// </summary>
        private ProcessUnitNames(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The exact text the process configuration uses for the unit, matched as written with its
        /// spelling kept.
        /// </summary>
        public string Name { get; }
    }
}
