namespace ZalteRio
{
    /// <summary>Where the machine's identity is read from (MachineSources on Windows; tests give their own).</summary>
    public interface IMachineSources
    {
        string MachineName();
        Reading ProcessorId();
        Reading BaseboardSerial();
        Reading VolumeSerial();
        Reading MachineGuid();
        Reading SmbiosUuid();
    }
}
