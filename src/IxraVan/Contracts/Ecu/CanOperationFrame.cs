namespace IxraVan.Contracts.Ecu;

/// <summary>One CAN frame as a module sees it: the 29-bit identifier and the data bytes.</summary>
public readonly record struct CanOperationFrame(uint CanId, ReadOnlyMemory<byte> Payload);
