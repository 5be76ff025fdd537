// Runs each library once on input it builds itself and prints the results.
using System.Security.Cryptography;
using IxraVan.Configuration.P2;
using IxraVan.Configuration.P3;
using IxraVan.Modules.P2.Cem.MaskM30855F.Identification;
using IxraVan.PublicContracts.RemoteAgent;
using IxraVan.Stubs;
using IxraVan.SupportDiagnostics;

const string vin = "YV1SW61R021234567";

// P3: a CEM F106 reply with every value 0x00, decoded with the embedded catalog, then one choice.
var definitions = P3VehicleConfigurationCatalog.LoadEmbedded();
byte[] reply = [252, 0, .. new byte[252]];
var snapshot = P3VehicleConfigurationDecoder.Decode(reply, definitions);
var edit = P3VehicleConfigurationEditState.Create(P3VehicleConfigurationSelectionModel.Create(snapshot, definitions))
    .ApplyChoice(13, P3VehicleConfigurationStableIds.Choice(13, 1));
var change = edit.State!.Changes.Single();
Console.WriteLine($"P3 F106: {snapshot.Rows.Count} rows, checksum {snapshot.ChecksumDisplay}, {snapshot.UnknownValueCount} unknown; "
    + $"edit {change.ParameterStableId}: {change.OriginalValue:X2} -> {change.NewValue:X2} ({change.ResolvedLabelEn})");

// P2: a sector with this VIN and every value 0x00, then one choice projected into a new sector.
var sector = new byte[P2ConfigurationSector.Length];
System.Text.Encoding.ASCII.GetBytes(vin).CopyTo(sector, P2ConfigurationSector.VinOffset);
sector[P2ConfigurationSector.CountOffset] = 140;
var projected = P2VehicleConfigurationEditState.Create(sector, vin).ApplyChoice(5, 1).ProjectSector();
var row = P2ConfigurationSector.Decode(projected)[4];
Console.WriteLine($"P2 sector: VIN {P2ConfigurationSector.ReadVin(projected)}, parameter {row.Id} = {row.Value:X2} ({row.ValueEn}), "
    + $"checksum {projected[P2ConfigurationSector.ChecksumOffset]:X2}");

// Support diagnostics: one timeout reported with the console as the sink.
Console.Write("Support record: ");
SupportDiagnosticFailureCapture.Report(Console.WriteLine, SupportDiagnosticOperationKind.Configuration,
    SupportDiagnosticFailureStage.Configuration, new TimeoutException("CEM did not answer"));

// Remote agent: a no-op package signed with a fresh operator key, protected for a fresh agent key
// and opened with it by an agent that expects that operator.
using var agentKey = RSA.Create(2048);
using var operatorKey = RSA.Create(2048);
var publicKey = Convert.ToBase64String(agentKey.ExportSubjectPublicKeyInfo());
var fingerprint = RemoteAgentNoOpPackageProtection.ComputePublicKeyFingerprint(publicKey);
var operatorFingerprint = RemoteAgentNoOpPackageProtection.ComputePublicKeyFingerprint(
    Convert.ToBase64String(operatorKey.ExportSubjectPublicKeyInfo()));
var blob = RemoteAgentNoOpPackageProtection.CreateProtectedBlob(new RemoteAgentNoOpPackagePayload { RequestId = "example-1", Message = "hello" },
    fingerprint, publicKey, DateTimeOffset.UtcNow.AddMinutes(5), operatorKey);
var opened = RemoteAgentNoOpPackageProtection.OpenProtectedPayload(blob, agentKey, fingerprint, operatorFingerprint);
Console.WriteLine($"Remote agent package: {blob.FileName}, {blob.SizeBytes} bytes, for key {fingerprint[..16]}...; "
    + $"signed by {operatorFingerprint[..16]}...; opened {opened.PackageKind} {opened.RequestId}: {opened.Message}");

// CEM M30855F identification, read from the stand-in CEM.
var cem = new StandInCemM30855F("3089472900 AB", "30728411", ["3089560300 A", "3089560400 B", "0030895605"], "0123456789AB");
var identification = CemM30855FIdentification.Read(cem, percent => Console.Write($"{percent}% "));
Console.WriteLine();
Console.WriteLine($"CEM M30855F: hardware {identification.HardwareNumber} (part {identification.PartNumber}), "
    + $"diagnostic {identification.DiagnosticNumber}, serial {identification.SerialNumber}, "
    + $"software {string.Join(", ", identification.SoftwareNumbers)}");
