namespace IxraVan.Modules.P2.Cem.MaskM30855F.Identification;

using System.Collections.Generic;
using System.Linq;

/// <summary>Typed CEM M30855F identification response.</summary>
/// <param name="SawAnyResponse">True when a routing or numeric response frame was observed within the bounded waits.</param>
/// <param name="HardwareNumber">Diagnostic-module hardware number.</param>
/// <param name="DiagnosticNumber">Diagnostic-module number.</param>
/// <param name="SerialNumber">Serial number.</param>
/// <param name="SoftwareNumbers">Software or spare-part numbers.</param>
public sealed record CemM30855FIdentificationResult(
    bool SawAnyResponse,
    string HardwareNumber,
    string DiagnosticNumber,
    string SerialNumber,
    IReadOnlyList<string> SoftwareNumbers)
{
    /// <summary>Leading digits of the hardware number.</summary>
    public string PartNumber => new(HardwareNumber.TakeWhile(char.IsAsciiDigit).ToArray());

    /// <summary>True iff at least one identifier field was decoded from a valid response.</summary>
    public bool HasNumbers => HardwareNumber.Length > 0 || DiagnosticNumber.Length > 0 || SerialNumber.Length > 0 || SoftwareNumbers.Count > 0;
}
