/*
 * Builds the field dictionary a label template prints from. Expand copies the caller's non-blank
 * keys into a case-insensitive dictionary. It then walks Pairs in order, copying each non-blank
 * source value to its target key only when that target is missing or blank. Last,
 * FillComputedLines composes the fixed display lines from the filled fields. Because pairs run
 * both ways and in sequence, one input can fill several keys: product_code alone fills 商品编码, which
 * a later pair copies to barcode.
 */
namespace PrintComponent.Services;

/// <summary>小程序常用英文键 ↔ 模板内中文键，保证打印能吃到参数。</summary>
internal static class PrintFieldAliases
{
    /// <summary>
    /// Order matters: the first non-blank source to reach a target wins. If both barcode and
    /// product_code are given, barcode fills 商品编码 first.
    /// </summary>
    private static readonly (string From, string To)[] Pairs =
    [
        ("barcode", "商品编码"),
        ("product_code", "商品编码"),
        ("product_name", "商品名称"),
        ("customer_name", "商铺名称"),
        ("customer_address", "商铺地址"),
        ("customer_phone", "标识码"),
        ("code_mark", "标识码"),
        ("phone", "标识码"),
        ("factory_code", "工厂简写"),
        ("shop_code", "商铺简写"),
        ("material", "材质"),
        ("caizhi", "材质"),
        ("spec", "规格"),
        ("guige", "品类"),
        ("品类", "guige"),
        ("weight", "克重"),
        ("克重", "weight"),
        ("ring_size", "圈号"),
        ("net_weight", "净重"),
        ("net_content", "净含量"),
        ("gross_weight", "总重"),
        ("surcharge", "附加费"),
        ("labor_fee", "销售工费"),
        ("sale_fee", "销售工费"),
        ("factory_fee", "工厂工费"),
        ("cost_fee", "成本工费"),
        ("sale_price", "销售价"),
        ("real_price", "实销价"),
        ("stone_weight", "石重"),
        ("stone_count", "石头数"),
        ("sub_stone_weight", "副石重"),
        ("sub_stone_count", "副石头数"),
        ("cert_no", "证书号"),
        ("color", "颜色"),
        ("other_name", "其他名"),
        ("title", "标题行"),
        ("content", "规格行"),
        ("商品编码", "barcode"),
        ("商品名称", "product_name"),
        ("商铺名称", "customer_name"),
        ("商铺地址", "customer_address"),
        ("标识码", "customer_phone"),
        ("工厂简写", "factory_code"),
        ("商铺简写", "shop_code"),
        ("材质", "material"),
        ("规格", "spec"),
        ("圈号", "ring_size"),
        ("净重", "net_weight"),
        ("净含量", "net_content"),
        ("总重", "gross_weight"),
        ("附加费", "surcharge"),
        ("销售工费", "labor_fee"),
        ("工厂工费", "factory_fee"),
        ("成本工费", "cost_fee"),
        ("销售价", "sale_price"),
        ("实销价", "real_price"),
        ("石重", "stone_weight"),
        ("石头数", "stone_count"),
        ("副石重", "sub_stone_weight"),
        ("副石头数", "sub_stone_count"),
        ("证书号", "cert_no"),
        ("颜色", "color"),
        ("其他名", "other_name"),
        ("标题行", "title"),
        ("规格行", "content")
    ];

    /// <summary>在英文键与模板用的中文键之间互相补齐缺失的值。</summary>
    public static Dictionary<string, string> Expand(Dictionary<string, string>? data)
    {
        // Keys differing only in case collide, and a later input key overwrites an earlier one.
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (data is not null)
        {
            foreach (var pair in data)
            {
                // Blank keys are dropped, and a null value is stored as "".
                if (!string.IsNullOrWhiteSpace(pair.Key))
                {
                    merged[pair.Key] = pair.Value ?? "";
                }
            }
        }

        foreach (var (from, to) in Pairs)
        {
            if (merged.TryGetValue(from, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                // An alias never overwrites a non-blank value, so caller-supplied data takes
                // precedence.
                if (!merged.TryGetValue(to, out var existing) || string.IsNullOrWhiteSpace(existing))
                {
                    merged[to] = value;
                }
            }
        }

        // Runs after aliasing, so English-only input such as net_weight has already reached 净重
        // before the lines are composed.
        FillComputedLines(merged);
        return merged;
    }

    /// <summary>补齐模板里固定中文行，禁止落成「规格行」「金重行」等字面量。</summary>
    public static void FillComputedLines(Dictionary<string, string> data)
    {
        // Returns "" for a missing key or a null value, so the checks below only test for blank
        // text.
        string Get(string key) => data.TryGetValue(key, out var v) ? v ?? "" : "";
        if (string.IsNullOrWhiteSpace(Get("规格行")))
        {
            var cz = Get("材质");
            var gg = Get("规格");
            var qh = Get("圈号");
            if (!string.IsNullOrWhiteSpace(cz) || !string.IsNullOrWhiteSpace(gg))
            {
                // With 材质 "18K" and 规格 "戒指": no 圈号 gives "18K.戒指", and 圈号 "12" gives "18K.戒指 12#".
                // With only 材质 and no 圈号, "18K." trims to "18K".
                data["规格行"] = string.IsNullOrWhiteSpace(qh)
                    ? (cz + "." + gg).Trim('.')
                    : $"{cz}.{gg} {qh}#".Trim();
            }
        }

        if (string.IsNullOrWhiteSpace(Get("金重行")))
        {
            var net = Get("净重");
            var gross = Get("总重");
            if (!string.IsNullOrWhiteSpace(net) || !string.IsNullOrWhiteSpace(gross))
            {
                // A missing side prints as 0.00: 净重 "3.456" with no 总重 gives "金重:3.46g  总重:0.00g".
                data["金重行"] = $"金重:{Fmt2(net)}g  总重:{Fmt2(gross)}g";
            }
        }

        if (string.IsNullOrWhiteSpace(Get("总重行")) && !string.IsNullOrWhiteSpace(Get("总重")))
        {
            data["总重行"] = "总重:" + Fmt2(Get("总重")) + "g";
        }

        if (string.IsNullOrWhiteSpace(Get("石重行")))
        {
            var sw = Get("石重");
            var sc = Get("石头数");
            // Skipped for blank weight or the exact strings "0", "0.0" and "0.00"; other zero
            // spellings such as "0.000" still produce a line. The stone count is appended
            // unformatted and may be empty.
            if (!string.IsNullOrWhiteSpace(sw) && sw != "0" && sw != "0.00" && sw != "0.0")
            {
                data["石重行"] = "石重:" + Fmt2(sw) + "g ×" + sc;
            }
        }

        if (string.IsNullOrWhiteSpace(Get("标题行")))
        {
            // A default title is used whenever the caller gives none, so this line is always
            // present after the call.
            data["标题行"] = "合格证 执行标准:GB/T31912QB/T2062";
        }
    }

    private static string Fmt2(string raw)
    {
        // Parsing and formatting use the current culture. Numeric text is rounded to two decimals,
        // e.g. "2" becomes "2.00". Other non-blank text is returned unchanged, and blank text
        // becomes "0.00".
        if (double.TryParse(raw, out var n))
        {
            return n.ToString("0.00");
        }

        return string.IsNullOrWhiteSpace(raw) ? "0.00" : raw;
    }
}
