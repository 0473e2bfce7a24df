using Belrorel.Pos.Primitives.Ids;

namespace Belrorel.Pos.Application.Sales;

// A global tax rate. A line's class holds an ordered list of these; a simple
// rate is computed on the line amount, a compound one on the line amount plus
// the taxes of the rates before it. 10% is 1 000 basis points.
public sealed record TaxRule(TaxRateId RateId, string Name, int BasisPoints, bool IsCompound);
