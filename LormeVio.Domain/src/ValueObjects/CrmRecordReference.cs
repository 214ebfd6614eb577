/*
 * Identifies an external record by system, type and id, plus optional internal id and URL.
 */
using LormeVio.Domain.Enums;

namespace LormeVio.Domain.ValueObjects;

public sealed record CrmRecordReference(
    ExternalSystemType ExternalSystem,
    string RecordType,
    string ExternalId,
    string? InternalId = null,
    string? RecordUrl = null);
