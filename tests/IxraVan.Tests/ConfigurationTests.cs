using IxraVan.Configuration.P2;
using IxraVan.Configuration.P3;

namespace IxraVan.Tests;

public class ConfigurationTests
{
    private const string Vin = "YV1SW61R021234567";

    [Fact]
    public void P2SectorIsReadConfirmedAndEditedWithItsChecksum()
    {
        // Parameter 5 is the value at index 4, so row 4 must decode as "Parameter 005" with value
        // 01.
        var sector = P2Sector(values => values[4] = 1);

        // The expected VIN is passed in lower case, so this comparison ignores case. ReadVin still
        // refuses a lower-case VIN stored in the sector.
        var original = P2ConfigurationSector.ConfirmOriginal(sector, sector.ToArray(), Vin.ToLowerInvariant());
        var rows = P2ConfigurationSector.Decode(original);
        // Change keys are 1-based parameter ids. Parameter N sits at byte 0x101 + N, so parameter
        // 1 is at 0x102 and parameter 5 is at 0x106.
        var edited = P2ConfigurationSector.Apply(original, Vin, new Dictionary<int, byte> { [1] = 1, [5] = 0 });

        Assert.Equal(Vin, P2ConfigurationSector.ReadVin(sector));
        Assert.Equal(140, rows.Count);
        Assert.Equal(("Parameter 005", "Value 01", true), (rows[4].NameEn, rows[4].ValueEn, rows[4].IsKnown));
        // Byte 0x101 holds the checksum. After the edit the values sum to 1 + 0 = 1.
        Assert.Equal((1, 0, 1), (edited[0x102], edited[0x106], edited[0x101]));
        P2ConfigurationSector.VerifyReadback(edited, edited.ToArray());
        // The readback must match the written sector byte for byte. Here the original differs from
        // the edit at parameters 1 and 5.
        Assert.Throws<InvalidDataException>(() => P2ConfigurationSector.VerifyReadback(edited, original));
    }

    [Fact]
    public void P2EditSessionAppliesChoicesAndHexAndResetsAndProjects()
    {
        // Parameter 1 offers 0 and 1 as choices. 0xFF is listed but cannot be selected.
        var options = P2VehicleConfigurationCatalog.GetOptions(1);
        // Reset(4) drops the change made by the manual hex entry just before it, so only
        // parameters 2 and 3 stay changed.
        var state = P2VehicleConfigurationEditState.Create(P2Sector(_ => { }), Vin)
            .ApplyChoice(2, 1).ApplyManualHex(3, "0x7").ApplyManualHex(4, "01").Reset(4);

        var projected = state.ProjectSector();

        Assert.Equal([(0, true), (1, true), (0xFF, false)], options.Select(option => ((int)option.Value, option.IsSelectable)));
        Assert.Empty(P2VehicleConfigurationCatalog.GetOptions(130));
        Assert.Equal(new Dictionary<int, byte> { [2] = 1, [3] = 7 }, state.Changes);
        // The projected checksum at 0x101 is 1 + 7 = 8, the sum of the two changed values over an
        // all-zero sector.
        Assert.Equal((1, 7, 8), (projected[0x103], projected[0x104], projected[0x101]));
        Assert.False(state.Reset(2).Reset(3).HasChanges);
        Assert.Throws<InvalidDataException>(() => state.ApplyChoice(1, 0xFF));
        // "0x7" and "01" are accepted, so "007" is refused for its form, not its value.
        Assert.Throws<InvalidDataException>(() => state.ApplyManualHex(1, "007"));
    }

    [Fact]
    public void P2SectorRefusesBadVinCountChecksumUnstableReadsAndUnknownOriginalCodes()
    {
        Assert.Throws<InvalidDataException>(() => P2ConfigurationSector.ReadVin(P2Sector(_ => { }, "YV1SW61R0212345I7")));
        Assert.Throws<InvalidDataException>(() => P2ConfigurationSector.ReadVin(P2Sector(_ => { }, Vin.ToLowerInvariant())));
        var sector = P2Sector(_ => { });
        // The values are all zero, so the stored checksum 9 does not match their sum.
        sector[0x101] = 9;
        Assert.Throws<InvalidDataException>(() => P2ConfigurationSector.Decode(sector));
        sector = P2Sector(_ => { });
        // Byte 0x100 holds the parameter count, which must be 140.
        sector[0x100] = 139;
        Assert.Throws<InvalidDataException>(() => P2ConfigurationSector.Decode(sector));
        var second = P2Sector(_ => { });
        // The two reads are compared across the whole sector, including bytes far past the values.
        second[0x1000] = 1;
        Assert.Throws<InvalidDataException>(() => P2ConfigurationSector.ConfirmOriginal(P2Sector(_ => { }), second, Vin));
        // A value of 0x42 has no catalog entry, so a sector holding it is not confirmed as an
        // original.
        var unknown = P2Sector(values => values[1] = 0x42);
        Assert.Throws<InvalidDataException>(() => P2ConfigurationSector.ConfirmOriginal(unknown, unknown.ToArray(), Vin));
        Assert.Throws<InvalidDataException>(() =>
            P2ConfigurationSector.Apply(P2Sector(_ => { }), Vin, new Dictionary<int, byte> { [1] = 0 }));
    }

    [Fact]
    public void UnknownValuesAreShownRawAndFlagged()
    {
        // Index 139 is parameter 140, the last one.
        var p2 = P2ConfigurationSector.Decode(P2Sector(values => { values[1] = 0x42; values[139] = 1; }));
        var p3 = P3VehicleConfigurationDecoder.Decode(F106(values => values[1] = 0x42), P3VehicleConfigurationCatalog.LoadEmbedded());

        Assert.Equal(("Unknown in reference: 0x42", false), (p2[1].ValueEn, p2[1].IsKnown));
        Assert.Equal(("Parameter 140", "Unknown in reference: 0x01", false), (p2[139].NameEn, p2[139].ValueEn, p2[139].IsKnown));
        Assert.Equal(("Unknown in reference: 0x42", false), (p3.Rows[1].ValueEn, p3.Rows[1].IsKnown));
        // Only parameter 1 is unknown. The other 251 zero values all match the catalog.
        Assert.Equal(1, p3.UnknownValueCount);
    }

    [Fact]
    public void P3CatalogLoadsEmbeddedAndFromAFileAndRefusesOtherBytes()
    {
        var embedded = P3VehicleConfigurationCatalog.LoadEmbedded();
        var path = Path.GetTempFileName();
        using (var resource = typeof(P3VehicleConfigurationCatalog).Assembly.GetManifestResourceStream(
                   "IxraVan.Configuration.Data.VIDA.p3_cem_r5f64524_options_en_ru.csv")!)
        using (var file = File.Create(path)) resource.CopyTo(file);

        var loaded = P3VehicleConfigurationCatalog.Load(path);
        // One extra newline is enough for Load to refuse the file, so it must match the embedded
        // bytes exactly.
        File.AppendAllText(path, "\n");

        Assert.Equal(252, embedded.Count);
        Assert.Equal(embedded.Select(definition => definition.StableId), loaded.Select(definition => definition.StableId));
        // Option ids have the form p3.<three-digit parameter>.<upper-case hex value>.
        Assert.Equal(("p3.001.FF", false), (embedded[0].Options[2].StableId, embedded[0].Options[2].IsSelectable));
        Assert.Throws<InvalidDataException>(() => P3VehicleConfigurationCatalog.Load(path));
        File.Delete(path);
    }

    [Fact]
    public void P3ReplyDecodesIntoASnapshot()
    {
        var snapshot = P3VehicleConfigurationDecoder.Decode(F106(values => values[251] = 1), P3VehicleConfigurationCatalog.LoadEmbedded());

        // Only value 1 is set over zeros, so the stored and calculated checksums are both 1.
        Assert.Equal((252, 1, 1), (snapshot.NumberOfBytes, snapshot.StoredChecksum, snapshot.CalculatedChecksum));
        Assert.Equal(("252", "Value 01", true), (snapshot.Rows[251].IdDisplay, snapshot.Rows[251].ValueEn, snapshot.Rows[251].IsKnown));
        Assert.Equal(0, snapshot.UnknownValueCount);
    }

    [Fact]
    public void P3ReplyWithWrongLengthCountOrChecksumIsRefused()
    {
        var definitions = P3VehicleConfigurationCatalog.LoadEmbedded();
        var reply = F106(_ => { });

        // A full reply is 254 bytes: a count byte, a checksum byte and 252 values. This slice is
        // one byte short.
        Assert.Throws<InvalidDataException>(() => P3VehicleConfigurationDecoder.Decode(reply[..253], definitions));
        reply[0] = 251;
        Assert.Throws<InvalidDataException>(() => P3VehicleConfigurationDecoder.Decode(reply, definitions));
        reply = F106(_ => { });
        // A stored checksum of 1 does not match the checksum calculated over these values.
        reply[1] = 1;
        Assert.Throws<InvalidDataException>(() => P3VehicleConfigurationDecoder.Decode(reply, definitions));
    }

    [Fact]
    public void P3EditStateAppliesChoiceManualValuesAndResets()
    {
        // Parameter 1 starts at 0x42, which has no catalog entry.
        var state = P3EditState(values => values[0] = 0x42);

        var chosen = state.ApplyChoice(2, "p3.002.01");
        var hex = chosen.State!.ApplyManualValue(3, "1", P3VehicleConfigurationManualValueFormat.Hexadecimal);
        // With no format given, "200" is read as decimal. A value outside the catalog is accepted
        // and labelled non-standard.
        var manual = hex.State!.ApplyManualValue(4, "200");
        var changed = manual.State!.ApplyManualValue(1, "0").State!;
        var reset = changed.Reset(1);

        Assert.True(chosen.IsSelectableCatalogChoice);
        Assert.Equal(("p3.003.01", true), (hex.ResolvedChoiceId, hex.IsCatalogMatch));
        Assert.Equal((200, true, "Non-standard value"), (manual.Value, manual.IsNonStandard, manual.ResolvedLabelEn));
        // Changes are listed by parameter id, not in the order they were applied.
        Assert.Equal([1, 2, 3, 4], changed.Changes.Select(change => change.ParameterId));
        Assert.Equal(("p3.002.01", "Value 01"), (changed.Changes[1].ResolvedChoiceId, changed.Changes[1].ResolvedLabelEn));
        // Reset returns parameter 1 to its original 0x42, which is still valid but non-standard.
        Assert.Equal((true, true, 0x42), (reset.IsValid, reset.IsNonStandard, (int)reset.State!.GetValue(1)));
        Assert.Equal([2, 3, 4], reset.State.Changes.Select(change => change.ParameterId));
        // Each apply returns a new state. The first state still reads the original value.
        Assert.Equal(0x42, state.GetValue(1));
    }

    /// <summary>
    /// Letters or a 0x prefix mean hex, and plain digits mean decimal. Whitespace alone counts as
    /// empty, and anything outside 0 to 255 is out of range. A failed entry reports value 0.
    /// </summary>
    [Theory]
    [InlineData("ff", 0xFF, P3VehicleConfigurationManualValueFailureReason.None)]
    [InlineData("0x10", 0x10, P3VehicleConfigurationManualValueFailureReason.None)]
    [InlineData("10", 10, P3VehicleConfigurationManualValueFailureReason.None)]
    [InlineData("0x", 0, P3VehicleConfigurationManualValueFailureReason.ValueFormatInvalid)]
    [InlineData("-5", 0, P3VehicleConfigurationManualValueFailureReason.ValueOutOfRange)]
    [InlineData("256", 0, P3VehicleConfigurationManualValueFailureReason.ValueOutOfRange)]
    [InlineData(" ", 0, P3VehicleConfigurationManualValueFailureReason.ValueEmpty)]
    public void P3ManualValueDetectsHexAndRefusesBadInput(string text, int value, P3VehicleConfigurationManualValueFailureReason reason)
    {
        var result = P3EditState(_ => { }).ApplyManualValue(5, text);

        Assert.Equal((reason == P3VehicleConfigurationManualValueFailureReason.None, reason, value),
            (result.IsValid, result.ManualValueFailureReason, (int)result.Value));
        // Every manual-value failure shows up as ManualValueUnavailable at the edit level.
        Assert.Equal(result.IsValid ? P3VehicleConfigurationEditFailureReason.None : P3VehicleConfigurationEditFailureReason.ManualValueUnavailable,
            result.FailureReason);
    }

    [Fact]
    public void P3EditStateRefusesUnselectableChoicesAndARepeatedOptionValue()
    {
        var selections = P3Selections(_ => { });
        var state = P3VehicleConfigurationEditState.Create(selections);
        var repeated = selections.ToArray();
        // The first option is added to parameter 1 a second time, giving two options with the same
        // value.
        repeated[0] = repeated[0] with { CatalogOptions = [.. repeated[0].CatalogOptions, repeated[0].CatalogOptions[0]] };

        Assert.Equal(P3VehicleConfigurationEditFailureReason.ChoiceNotSelectable, state.ApplyChoice(1, "p3.001.FF").FailureReason);
        // Option ids are matched with case, so "ff" does not find "FF".
        Assert.Equal(P3VehicleConfigurationEditFailureReason.ChoiceUnknown, state.ApplyChoice(1, "p3.001.ff").FailureReason);
        // Ids run from 1 to 252.
        Assert.Equal(P3VehicleConfigurationEditFailureReason.ParameterUnknown, state.ApplyManualValue(253, "1").FailureReason);
        Assert.Equal(P3VehicleConfigurationManualValueFailureReason.SchemaInvalid,
            P3VehicleConfigurationManualValueValidator.Validate(repeated, 1, "1").FailureReason);
        Assert.Throws<InvalidDataException>(() => P3VehicleConfigurationEditState.Create(repeated));
    }

    [Fact]
    public void TftEditsSetTheRequiredValuesAndTheChecksum()
    {
        var reply = F106(_ => { });

        var applied = TftCemConfigurationEdits.Apply(reply, 2);

        Assert.True(TftCemConfigurationEdits.RequiresUpdate(reply, 2));
        // Reply index n holds parameter n - 1, so these bytes are parameters 13, 40, 112 and 247.
        Assert.Equal((4, 2, 1, 2), (applied[14], applied[41], applied[113], applied[248]));
        // The checksum covers only the values, which start at index 2.
        Assert.Equal(P3VehicleConfigurationDecoder.CalculateChecksum(applied.AsSpan(2)), applied[1]);
        // Once applied, the edits report no further update needed.
        Assert.False(TftCemConfigurationEdits.RequiresUpdate(applied, 2));
        P3VehicleConfigurationDecoder.Decode(applied, P3VehicleConfigurationCatalog.LoadEmbedded());
    }

    [Fact]
    public void TftEditsKeepASetParameter112AndRefuseOtherSensorCounts()
    {
        var reply = F106(values => values[111] = 5);

        // Parameter 112 is at reply index 113. Its preset nonzero value 5 is left as it is.
        Assert.Equal(5, TftCemConfigurationEdits.Apply(reply, 1)[113]);
        // Sensor counts 0 and 3 are out of range. Counts 1 and 2 are accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() => TftCemConfigurationEdits.Apply(reply, 3));
        Assert.Throws<ArgumentOutOfRangeException>(() => TftCemConfigurationEdits.RequiresUpdate(reply, 0));
    }

    private static byte[] P2Sector(Action<byte[]> setValues, string vin = Vin)
    {
        var sector = new byte[P2ConfigurationSector.Length];
        System.Text.Encoding.ASCII.GetBytes(vin).CopyTo(sector, P2ConfigurationSector.VinOffset);
        var values = new byte[140];
        setValues(values);
        values.CopyTo(sector, P2ConfigurationSector.ValuesOffset);
        sector[P2ConfigurationSector.CountOffset] = 140;
        // The checksum is the low byte of the value sum, so for example 200 + 100 gives 44.
        sector[P2ConfigurationSector.ChecksumOffset] = (byte)values.Sum(value => value);
        return sector;
    }

    private static byte[] F106(Action<byte[]> setValues)
    {
        var values = new byte[252];
        setValues(values);
        // Builds the reply as count 252, checksum, then the 252 values.
        return [252, P3VehicleConfigurationDecoder.CalculateChecksum(values), .. values];
    }

    private static IReadOnlyList<P3VehicleConfigurationSelection> P3Selections(Action<byte[]> setValues)
    {
        var definitions = P3VehicleConfigurationCatalog.LoadEmbedded();
        return P3VehicleConfigurationSelectionModel.Create(P3VehicleConfigurationDecoder.Decode(F106(setValues), definitions), definitions);
    }

    private static P3VehicleConfigurationEditState P3EditState(Action<byte[]> setValues) =>
        P3VehicleConfigurationEditState.Create(P3Selections(setValues));
}
