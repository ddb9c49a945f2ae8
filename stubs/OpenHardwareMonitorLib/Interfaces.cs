// Stand-in for OpenHardwareMonitorLib 0.8.0 (namespace OpenHardwareMonitor.Hardware): the
// public types that RetroKelvin PRO calls, with only the members it uses.

namespace OpenHardwareMonitor.Hardware
{
    public enum HardwareType
    {
        Mainboard, SuperIO, CPU, RAM, GpuNvidia, GpuAti, HDD
    }

    /// <summary>
    /// The order is the sort order of the All Sensors page.
    /// </summary>
    public enum SensorType
    {
        Voltage, Clock, Temperature, Load, Fan, Flow, Control, Power, Data
    }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
    }

    public interface IParameter
    {
    }
}
