/*
 * Tests CustomerChecks with a query delegate injected in place of real Windows queries. Checks are
 * driven either through the Run helper, which executes one check via CheckSession, or by calling
 * StorageFrom directly on parsed JSON rows. The cases cover row-count limits, zero values treated
 * as missing, the storage warning rules, a partial board result and event count bounds.
 */
using System.Text.Json;
using IxdaVex.Customer;
using MachineCare.Core;

namespace IxdaVex.Tests;

public class CustomerChecksTests
{
    /// <summary>
    /// Clones each array element so the rows remain usable independently of the parsed
    /// JsonDocument.
    /// </summary>
    private static JsonElement[] Json(string json) => [.. JsonDocument.Parse(json).RootElement.EnumerateArray().Select(e => e.Clone())];

    /// <summary>Runs one check through CheckSession, with a query that answers by the script's CIM class.</summary>
    private static async Task<Finding> Run(string id, Func<string, JsonElement[]> answer)
    {
        // The injected delegate gets the script, token and timeout but answers from the script
        // alone, so one test can fail just the BIOS query. Single throws unless exactly one
        // definition has the id.
        var check = new CustomerChecks((script, ct, timeout) => Task.FromResult(answer(script))).Definitions().Single(c => c.Id == id);
        // A Progress with no handler is enough here, because only the returned report is
        // inspected.
        var report = await CheckSession.RunAsync([check], new Progress<Finding>(), CancellationToken.None);
        return Assert.Single(report.Findings);
    }

    [Fact]
    public async Task TableAsync_NeedsOneToOneHundredTwentyEightRowsAndMarksZerosPartial()
    {
        // Zero rows and 129 rows are both refused with their own reasons, so a table must have 1
        // to 128 rows.
        Assert.Equal("Windows 제공자에 반환 항목이 없습니다.", (await Run("disks", _ => [])).Reason);
        Assert.Equal("장치 정보 반환 개수 제한 초과", (await Run("disks", _ => Json("[" + string.Join(",", Enumerable.Repeat("{}", 129)) + "]"))).Reason);
        // Capacity 0 counts as not provided: fact 1 becomes null and the check is "확인 불가", while
        // ConfiguredClockSpeed 3200 survives as the text "3200" in fact 2.
        var modules = await Run("memory-modules", _ => Json("""[{"BankLabel":"A","Capacity":0,"ConfiguredClockSpeed":3200,"Manufacturer":"M","PartNumber":"P"}]"""));
        Assert.Equal("확인 불가", modules.State);
        Assert.Equal("일부 값이 제공되지 않아 해당 값은 확인 불가입니다.", modules.Reason);
        Assert.Null(modules.Evidence[0].Facts[1].Value);
        Assert.Equal("3200", modules.Evidence[0].Facts[2].Value);
    }

    [Fact]
    public void StorageFrom_WarnsOnlyForIdentifiedDisksAndUncorrectedErrors()
    {
        // A JSON fragment where every counter is provided and there are no uncorrected errors, so
        // each case below changes a single field.
        const string counters = "\"CounterState\":\"provided\",\"Temperature\":30,\"PowerOnHours\":10,\"ReadErrorsUncorrected\":0,\"WriteErrorsUncorrected\":0";
        // Health 0 gives Available, while Health 1 or three uncorrected read errors each give
        // Warning.
        Assert.Equal(CheckStatus.Available, CustomerChecks.StorageFrom(Json($$"""[{"Id":"0","Model":"A","Health":0,{{counters}}}]""")).Status);
        Assert.Equal(CheckStatus.Warning, CustomerChecks.StorageFrom(Json($$"""[{"Id":"0","Model":"A","Health":1,{{counters}}}]""")).Status);
        Assert.Equal(CheckStatus.Warning, CustomerChecks.StorageFrom(Json($$"""[{"Id":"0","Model":"A","Health":0,{{counters.Replace("\"ReadErrorsUncorrected\":0", "\"ReadErrorsUncorrected\":3")}}}]""")).Status);
        // Two disks with one id cannot be told apart, so their Unhealthy report only marks the result incomplete.
        var duplicate = CustomerChecks.StorageFrom(Json($$"""[{"Id":"1","Model":"A","Health":2,{{counters}}},{"Id":"1","Model":"B","Health":0,{{counters}}}]"""));
        Assert.Equal(CheckStatus.PartiallyAvailable, duplicate.Status);
        Assert.All(duplicate.Evidence, r => Assert.Equal("확인 불가 · 장치 구분 불명확", r.Facts[1].Value));
        // A temperature of 0 is treated as not provided: fact 3 is null and the status drops to
        // PartiallyAvailable.
        var cold = CustomerChecks.StorageFrom(Json($$"""[{"Id":"0","Model":"A","Health":0,{{counters.Replace("\"Temperature\":30", "\"Temperature\":0")}}}]"""));
        Assert.Equal(CheckStatus.PartiallyAvailable, cold.Status);
        Assert.Null(cold.Evidence[0].Facts[3].Value);
        // No disk rows at all throws instead of returning an empty collection.
        Assert.Throws<MeasurementUnavailableException>(() => CustomerChecks.StorageFrom([]));
    }

    [Fact]
    public async Task Board_KeepsTheBoardRowsWhenTheBiosQueryFails()
    {
        // Only the script naming Win32_BIOS fails. The board row must still be shown, the state is
        // "확인 불가", and the reason carries SafeError.Code of that exception.
        var board = await Run("board", script => script.Contains("Win32_BIOS") ? throw new QueryFailureException("x") : Json("""[{"Manufacturer":"M","Product":"P","Version":"1"}]"""));
        Assert.Equal("확인 불가", board.State);
        Assert.Equal("P", board.Evidence.Single().Facts[1].Value);
        Assert.Equal("BIOS 확인 불가: " + SafeError.Code(new QueryFailureException("x")), board.Reason);
    }

    [Fact]
    public async Task Events_RefusesACountOutsideMaxEvents()
    {
        // An event count of 31 is refused as outside MaxEvents, while a count of 0 still confirms
        // the check.
        Assert.Equal("이벤트 응답 집계가 올바르지 않습니다.", (await Run("events", _ => Json("""[{"Kind":"Count","Count":31}]"""))).Reason);
        Assert.Equal("확인됨", (await Run("events", _ => Json("""[{"Kind":"Count","Count":0}]"""))).State);
    }
}
