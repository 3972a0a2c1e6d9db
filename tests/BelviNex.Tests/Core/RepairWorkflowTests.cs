/*
 * Pins down the repair status rules in RepairWorkflow: which status changes a normal user or an
 * administrator may make, how EnsureTransition tells an unknown target apart from a forbidden
 * move, how the balance still owed comes from total and deposit, and when delivery needs a total
 * first. Each test calls the static methods directly, with no database or other shared state.
 */
using BelviNex.Core.Logic;

namespace BelviNex.Tests.Core;

public class RepairWorkflowTests
{
    /// <summary>
    /// Rows read as from, to, admin flag, expected. Administrator rights add reopenings from
    /// consegnato, annullato and storico on top of the normal moves, but not every jump, and an
    /// unknown source status fails even for an administrator.
    /// </summary>
    [Theory]
    [InlineData("accettato", "in_diagnosi", false, true)]
    [InlineData("in_lavorazione", "pronto", false, true)]
    [InlineData("pronto", "consegnato", false, true)]
    [InlineData("pronto", "in_lavorazione", false, true)]
    [InlineData("consegnato", "consegnato", false, true)]      // staying put is always allowed
    [InlineData("accettato", "consegnato", false, false)]      // delivery only from pronto
    [InlineData("in_diagnosi", "accettato", false, false)]
    [InlineData("consegnato", "in_lavorazione", false, false)] // closed: normal users stuck
    [InlineData("annullato", "accettato", false, false)]
    [InlineData("consegnato", "in_lavorazione", true, true)]   // admin reopening
    [InlineData("annullato", "accettato", true, true)]
    [InlineData("storico", "consegnato", true, true)]
    [InlineData("storico", "consegnato", false, false)]
    [InlineData("accettato", "consegnato", true, false)]       // admin gets only the listed extras
    [InlineData("sconosciuto", "pronto", true, false)]
    public void CanTransition(string from, string to, bool admin, bool expected)
        => Assert.Equal(expected, RepairWorkflow.CanTransition(from, to, admin));

    [Fact]
    public void EnsureTransition_UnknownTargetAndForbiddenMoveThrowDistinctly()
    {
        // The unknown target is tried with the admin flag set, so the rejection comes from the
        // status name itself and not from missing rights.
        Assert.Contains("non valido", Assert.Throws<ValidationException>(() => RepairWorkflow.EnsureTransition("accettato", "perso", true)).Message);
        Assert.Contains("non consentito", Assert.Throws<ValidationException>(() => RepairWorkflow.EnsureTransition("consegnato", "pronto", false)).Message);
        // A permitted move simply returns; the test fails if any exception escapes.
        RepairWorkflow.EnsureTransition("pronto", "consegnato", false);
    }

    /// <summary>
    /// 1000 - 300 = 700; 1000 - 1500 is clamped to 0; with no total set the balance is 0 whatever
    /// the deposit.
    /// </summary>
    [Theory]
    [InlineData(1000L, 300L, 700L)]
    [InlineData(1000L, 1500L, 0L)] // over-deposit never gives a negative balance
    [InlineData(null, 300L, 0L)]
    public void BalanceDue(long? total, long deposit, long expected) => Assert.Equal(expected, RepairWorkflow.BalanceDue(total, deposit));

    [Theory]
    [InlineData("consegnato", null, true)]
    [InlineData("consegnato", 0L, false)] // a zero total is a total
    [InlineData("pronto", null, false)]
    public void RequiresTotalBeforeDelivery(string to, long? total, bool expected)
        => Assert.Equal(expected, RepairWorkflow.RequiresTotalBeforeDelivery(to, total));
}
