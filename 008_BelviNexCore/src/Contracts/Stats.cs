namespace BelviNex.Core.Contracts;

// Estruturas tipadas para os endpoints de Estatísticas.

// --- Repairs ---------------------------------------------------------------

// Acumulados do período (accepted/delivered/cancelled) + foto do estado
// atual (openNow). averageDaysToReady é null quando nenhum conserto atingiu
// "Pronto" no período.
public sealed record StatRepairsDto(
    int Accepted, int Delivered, int Cancelled, int OpenNow,
    long DeliveredCents, long DepositsCents, double? AverageDaysToReady,
    IReadOnlyList<StatGroupDto> ByStatus,
    IReadOnlyList<StatGroupDto> ByTechnician,
    IReadOnlyList<StatGroupDto> ByDeviceType);

// --- Telecom ---------------------------------------------------------------

public sealed record StatTelecomDto(
    int Count, int Active, long? CommissionCents, long? OperatorCommissionCents,
    IReadOnlyList<StatGroupDto> ByCarrier,
    IReadOnlyList<StatGroupDto> ByOperation,
    IReadOnlyList<StatGroupDto> ByOperator,
    long? OperatorId = null);

// --- Products --------------------------------------------------------------

// TotalCents/CostCents em centavos;
// MarginCents = Total − Custo e é null quando Custo não se aplica.
public sealed record StatProductDto(
    long? ProductId, string Code, string Description, string Category,
    double Quantity, long TotalCents, long? CostCents, long? MarginCents);
