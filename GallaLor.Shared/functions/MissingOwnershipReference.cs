/*
 * Holds one instrument reference's recording details, plus its source document and a warning for
 * review.
 */
using Microsoft.Data.Sqlite;

namespace GallaLor.functions;

public sealed record MissingOwnershipReference(
    string Book,
    string Page,
    string Grantor,
    string Grantee,
    string InstrumentDate,
    string County,
    string State,
    string InstrumentName,
    string SourceDocument,
    string ReviewWarning);
