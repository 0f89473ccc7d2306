// MongoStandIn's query engine: filter matching (equality, comparison, $in/$nin, $and/$or/$nor, $not, $exists,
// $regex, $size, $elemMatch), sorting, projection (inclusion, exclusion, field paths; operator expressions are refused),
// update operators ($set, $unset, $inc) and the aggregation stages that counting needs ($match, $skip, $limit, $group
// with $sum), over documents held in memory.
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace MongoStandIn;

/// <summary>
/// Runs MongoDB-style filters, sorts, projections, updates and a small aggregation pipeline over
/// in-memory BsonDocuments: Matches resolves each field path through Values, which also yields
/// every element of an array, and hands those values to MatchesOperator.
/// </summary>
public static class Query
{
    public static bool Matches(BsonDocument document, BsonDocument filter) => filter.All(element => element.Name switch
    {
        "$and" => element.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument)),
        "$or" => element.Value.AsBsonArray.Any(f => Matches(document, f.AsBsonDocument)),
        "$nor" => !element.Value.AsBsonArray.Any(f => Matches(document, f.AsBsonDocument)),
        _ => MatchesValues(Values(document, element.Name), element.Value),
    });

    /// <summary>The values at a dotted path: an array counts as itself and as each of its elements.</summary>
    private static List<BsonValue> Values(BsonValue value, string path)
    {
        var found = new List<BsonValue>();
        var dot = path.IndexOf('.');
        var name = dot < 0 ? path : path[..dot];
        if (value is BsonArray array && !int.TryParse(name, out _))
        {
            return array.SelectMany(item => Values(item, path)).ToList();
        }
        BsonValue? next = value switch
        {
            BsonDocument document => document.GetValue(name, null),
            BsonArray list when int.TryParse(name, out var index) && index < list.Count => list[index],
            _ => null,
        };
        if (next is null)
        {
            return found;
        }
        if (dot >= 0)
        {
            return Values(next, path[(dot + 1)..]);
        }
        found.Add(next);
        if (next is BsonArray elements)
        {
            found.AddRange(elements);
        }
        return found;
    }

    private static bool MatchesValues(List<BsonValue> values, BsonValue condition)
    {
        if (condition is BsonDocument operators && operators.ElementCount > 0 && operators.GetElement(0).Name.StartsWith('$'))
        {
            return operators.All(op => MatchesOperator(values, op.Name, op.Value, operators));
        }
        return MatchesOperator(values, "$eq", condition, null);
    }

    private static bool MatchesOperator(List<BsonValue> values, string name, BsonValue operand, BsonDocument? operators) => name switch
    {
        "$eq" when operand is BsonRegularExpression regex => values.Any(v => v.IsString && ToRegex(regex.Pattern, regex.Options).IsMatch(v.AsString)),
        "$eq" => operand.IsBsonNull && values.Count == 0 || values.Any(v => Equal(v, operand)),
        "$ne" => !MatchesOperator(values, "$eq", operand, null),
        "$gt" => values.Any(v => Compare(v, operand) > 0),
        "$gte" => values.Any(v => Compare(v, operand) >= 0),
        "$lt" => values.Any(v => Compare(v, operand) < 0),
        "$lte" => values.Any(v => Compare(v, operand) <= 0),
        "$in" => operand.AsBsonArray.Any(item => MatchesOperator(values, "$eq", item, null)),
        "$nin" => !operand.AsBsonArray.Any(item => MatchesOperator(values, "$eq", item, null)),
        "$exists" => values.Count > 0 == operand.ToBoolean(),
        "$not" => !MatchesValues(values, operand),
        "$regex" => values.Any(v => v.IsString && ToRegex(operand is BsonRegularExpression r ? r.Pattern : operand.AsString,
            operators!.GetValue("$options", operand is BsonRegularExpression o ? o.Options : "").AsString).IsMatch(v.AsString)),
        "$options" => true,
        "$size" => values.Any(v => v is BsonArray array && array.Count == operand.ToInt32()),
        "$elemMatch" => values.OfType<BsonArray>().Any(array => array.Any(item => operand.AsBsonDocument.GetElement(0).Name.StartsWith('$')
            ? MatchesValues([item], operand) : item is BsonDocument document && Matches(document, operand.AsBsonDocument))),
        _ => throw new CommandException(2, $"unknown operator: {name}"),
    };

    private static Regex ToRegex(string pattern, string options) => new(pattern,
        (options.Contains('i') ? RegexOptions.IgnoreCase : 0) | (options.Contains('m') ? RegexOptions.Multiline : 0)
        | (options.Contains('s') ? RegexOptions.Singleline : 0) | (options.Contains('x') ? RegexOptions.IgnorePatternWhitespace : 0));

    /// <summary>
    /// Numbers compare as doubles here, so Int64 or Decimal128 values that differ but round to the
    /// same double test equal, whereas MongoDB compares numbers by their exact value.
    /// </summary>
    public static bool Equal(BsonValue left, BsonValue right) =>
        left.IsNumeric && right.IsNumeric ? left.ToDouble() == right.ToDouble() : left.Equals(right);

    /// <summary>Compares values of one kind (numbers with numbers); null where the kinds differ, which no comparison matches.</summary>
    private static int? Compare(BsonValue left, BsonValue right) =>
        left.IsNumeric && right.IsNumeric ? left.ToDouble().CompareTo(right.ToDouble())
        : left.BsonType == right.BsonType ? left.CompareTo(right) : null;

    /// <summary>MongoDB's order of kinds for sorting; a missing field sorts as null.</summary>
    private static int Rank(BsonValue value) => value.BsonType switch
    {
        BsonType.MinKey => 0, BsonType.Undefined or BsonType.Null => 1, BsonType.Int32 or BsonType.Int64 or BsonType.Double or BsonType.Decimal128 => 2,
        BsonType.Symbol or BsonType.String => 3, BsonType.Document => 4, BsonType.Array => 5, BsonType.Binary => 6, BsonType.ObjectId => 7,
        BsonType.Boolean => 8, BsonType.DateTime => 9, BsonType.Timestamp => 10, BsonType.RegularExpression => 11, _ => 12,
    };

    /// <summary>
    /// An array field sorts here by comparing whole arrays, whereas MongoDB sorts by the array's
    /// smallest element when ascending and its largest when descending.
    /// </summary>
    public static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> documents, BsonDocument sort) =>
        sort.ElementCount == 0 ? documents : documents.Order(Comparer<BsonDocument>.Create((x, y) =>
        {
            foreach (var key in sort)
            {
                BsonValue left = Get(x, key.Name) ?? BsonNull.Value, right = Get(y, key.Name) ?? BsonNull.Value;
                var order = Compare(left, right) ?? Rank(left).CompareTo(Rank(right));
                if (order != 0)
                {
                    return key.Value.ToInt32() < 0 ? -order : order;
                }
            }
            return 0;
        }));

    private static BsonValue? Get(BsonDocument document, string path)
    {
        BsonValue? value = document;
        foreach (var name in path.Split('.'))
        {
            value = value is BsonDocument d ? d.GetValue(name, null) : null;
        }
        return value;
    }

    private static void Set(BsonDocument document, string path, BsonValue? value)
    {
        var names = path.Split('.');
        foreach (var name in names[..^1])
        {
            // A segment that holds something other than a document is replaced by an empty
            // document here, whereas MongoDB refuses to create a field inside such a value and
            // fails the update.
            if (document.GetValue(name, null) is not BsonDocument inner)
            {
                document[name] = inner = new BsonDocument();
            }
            document = inner;
        }
        if (value is null)
        {
            document.Remove(names[^1]);
        }
        else
        {
            document[names[^1]] = value;
        }
    }

    /// <summary>A find projection: inclusion (1, true or a "$path"), else exclusion; _id stays unless excluded.</summary>
    public static BsonDocument Project(BsonDocument document, BsonDocument projection)
    {
        var including = projection.Any(p => p.Name != "_id" && (p.Value.IsString || p.Value.ToBoolean()));
        var result = including ? new BsonDocument() : document.DeepClone().AsBsonDocument;
        if (including && projection.GetValue("_id", true).ToBoolean() && document.Contains("_id"))
        {
            result["_id"] = document["_id"];
        }
        foreach (var field in projection)
        {
            if (field.Value.IsString || field.Value.IsBsonDocument)
            {
                Set(result, field.Name, Evaluate(document, field.Value));
            }
            else if (!field.Value.ToBoolean())
            {
                Set(result, field.Name, null);
            }
            else if (field.Name != "_id")
            {
                Set(result, field.Name, Get(document, field.Name));
            }
        }
        return result;
    }

    /// <summary>An expression of field paths ("$a.b"), literals and documents of them; operator expressions are refused.</summary>
    private static BsonValue? Evaluate(BsonDocument document, BsonValue expression) => expression switch
    {
        BsonString path when path.Value.StartsWith('$') => Get(document, path.Value[1..]),
        BsonDocument { ElementCount: > 0 } operation when operation.GetElement(0).Name.StartsWith('$') =>
            throw new CommandException(168, $"Unrecognized expression '{operation.GetElement(0).Name}'"),
        BsonDocument fields => new BsonDocument(fields.Select(f => new BsonElement(f.Name, Evaluate(document, f.Value) ?? BsonNull.Value))),
        _ => expression,
    };

    /// <summary>An update: operators applied to a copy, or a whole replacement that keeps the _id.</summary>
    public static BsonDocument Apply(BsonDocument document, BsonDocument update)
    {
        if (!update.GetElement(0).Name.StartsWith('$'))
        {
            return new BsonDocument("_id", document["_id"]).Merge(update.DeepClone().AsBsonDocument, overwriteExistingElements: false);
        }
        var result = document.DeepClone().AsBsonDocument;
        foreach (var (name, fields) in update.Select(e => (e.Name, e.Value.AsBsonDocument)))
        {
            foreach (var field in fields)
            {
                Set(result, field.Name, name switch
                {
                    "$set" => field.Value,
                    "$unset" => null,
                    "$inc" => Add(Get(result, field.Name) ?? 0, field.Value),
                    _ => throw new CommandException(9, $"Unknown modifier: {name}"),
                });
            }
        }
        return result;
    }

    private static BsonValue Add(BsonValue left, BsonValue right)
    {
        if (left.IsDouble || right.IsDouble)
        {
            return left.ToDouble() + right.ToDouble();
        }
        var sum = left.ToInt64() + right.ToInt64();
        return left.IsInt32 && right.IsInt32 && sum is >= int.MinValue and <= int.MaxValue ? (int)sum : sum;
    }

    public static IEnumerable<BsonDocument> Aggregate(IEnumerable<BsonDocument> documents, BsonArray pipeline)
    {
        foreach (var stage in pipeline.Select(s => s.AsBsonDocument.GetElement(0)))
        {
            // Any other stage, such as $sort or $project, throws 40324 here although MongoDB
            // supports it.
            documents = stage.Name switch
            {
                "$match" => documents.Where(d => Matches(d, stage.Value.AsBsonDocument)).ToList(),
                "$skip" => documents.Skip(stage.Value.ToInt32()).ToList(),
                "$limit" => documents.Take(stage.Value.ToInt32()).ToList(),
                "$group" => Group(documents, stage.Value.AsBsonDocument),
                _ => throw new CommandException(40324, $"Unrecognized pipeline stage name: '{stage.Name}'"),
            };
        }
        return documents;
    }

    private static List<BsonDocument> Group(IEnumerable<BsonDocument> documents, BsonDocument group) =>
        documents.GroupBy(d => Evaluate(d, group["_id"]) ?? BsonNull.Value).Select(members =>
        {
            var result = new BsonDocument("_id", members.Key);
            foreach (var field in group.Where(f => f.Name != "_id"))
            {
                var accumulator = field.Value.AsBsonDocument.GetElement(0);
                // $sum is the only accumulator here; MongoDB's others, such as $avg, $min or $max,
                // throw 15952 in this stub.
                if (accumulator.Name != "$sum")
                {
                    throw new CommandException(15952, $"unknown group operator '{accumulator.Name}'");
                }
                result[field.Name] = members.Select(d => Evaluate(d, accumulator.Value)).Where(v => v is { IsNumeric: true })
                    .Aggregate((BsonValue)0, (sum, v) => Add(sum, v!));
            }
            return result;
        }).ToList();
}
