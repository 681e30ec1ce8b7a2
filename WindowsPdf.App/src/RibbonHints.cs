/*
 * Maps a ribbon tool's label to a plain-language hint sentence, using a fixed table built once.
 * Both the labels and the sentences come from calls on afi while the static field initializes,
 * before the first lookup. For returns the matching sentence, or null when the label has no entry.
 * Lookup uses the default string comparer, so it is exact and case-sensitive: a label differing
 * only in case finds nothing. A null label is not checked first, so Dictionary.TryGetValue throws
 * ArgumentNullException.
 */
using System.Collections.Generic;

using qt;

namespace WindowsPdf.App;

/// <summary>The plain English behind each ribbon tool.</summary>
internal static class RibbonHints
{
    /// <summary>The sentence for one tool's name, or none.</summary>
    public static string For(string label) => s_hints.TryGetValue(label, out var hint) ? hint : null;

    /// <summary>
    /// Each entry pairs a key call with a value call. The entries use indexer assignment rather
    /// than Add, so if two key calls return the same label, the later entry replaces the earlier
    /// one without an error. A null key would make the indexer throw during static initialization,
    /// and every later use of the class would then fail with TypeInitializationException. The table
    /// is never changed after it is built, and For only reads from it.
    /// </summary>
    private static readonly Dictionary<string, string> s_hints = new Dictionary<string, string>
    {
        [afi.bK()] = afi.@is(),
        [afi.bL()] = afi.iT(),
        [afi.bM()] = afi.it(),
        [afi.bN()] = afi.iU(),
        [afi.bP()] = afi.iu(),
        [afi.bQ()] = afi.iV(),
        [afi.Bf()] = afi.iv(),
        [afi.br()] = afi.iW(),
        [afi.bs()] = afi.iw(),
        [afi.bt()] = afi.iX(),
        [afi.bO()] = afi.ix(),
        [afi.DX()] = afi.iY(),
        [afi.cb()] = afi.iy(),
        [afi.bu()] = afi.iZ(),
        [afi.bv()] = afi.iz(),
        [afi.bw()] = afi.JA(),
        [afi.bx()] = afi.Ja(),
        [afi.Db()] = afi.JB(),
        [afi.De()] = afi.Jb(),
        [afi.Dc()] = afi.JC(),
        [afi.by()] = afi.Jc(),
        [afi.bz()] = afi.JD(),
        [afi.Ca()] = afi.Jd(),
        [afi.Cb()] = afi.JE(),
        [afi.Cc()] = afi.Je(),
        [afi.Cd()] = afi.JF(),
        [afi.Ce()] = afi.Jf(),
        [afi.Cf()] = afi.JG(),
        [afi.Cg()] = afi.Jg(),
        [afi.Ch()] = afi.JH(),
        [afi.Ci()] = afi.Jh(),
        [afi.Cj()] = afi.JI(),
        [afi.Ck()] = afi.Ji(),
        [afi.Cl()] = afi.JJ(),
        [afi.Cm()] = afi.Jj(),
        [afi.DZ()] = afi.JK(),
        [afi.Dd()] = afi.Jk(),
        [afi.cr()] = afi.JL(),
        [afi.cs()] = afi.Jl(),
        [afi.ct()] = afi.JM(),
        [afi.cu()] = afi.Jm(),
        [afi.cv()] = afi.JN(),
        [afi.cw()] = afi.Jn(),
        [afi.cx()] = afi.JO(),
        [afi.cy()] = afi.Jo(),
        [afi.Cn()] = afi.JP(),
        [afi.Co()] = afi.Jp(),
        [afi.Cp()] = afi.JQ(),
        [afi.Cq()] = afi.Jq(),
        [afi.Cr()] = afi.JR(),
        [afi.Cs()] = afi.Jr(),
        [afi.Ct()] = afi.JS(),
        [afi.Cu()] = afi.Js(),
        [afi.Cv()] = afi.JT(),
        [afi.Dg()] = afi.Jt(),
        [afi.Dh()] = afi.JU(),
        [afi.Cw()] = afi.Ju(),
        [afi.Cx()] = afi.JV(),
        [afi.cc()] = afi.Jv(),
        [afi.cd()] = afi.JW(),
        [afi.ca()] = afi.Jw(),
        [afi.DY()] = afi.JX(),
        [afi.ce()] = afi.Jx(),
        [afi.cf()] = afi.JY(),
        [afi.Cy()] = afi.Jy(),
        [afi.Cz()] = afi.JZ(),
        [afi.cg()] = afi.Jz(),
        [afi.ch()] = afi.jA(),
        [afi.ci()] = afi.ja(),
        [afi.Dj()] = afi.jB(),
        [afi.Dk()] = afi.jb(),
        [afi.cj()] = afi.jC(),
        [afi.ck()] = afi.jc(),
        [afi.cl()] = afi.jD(),
        [afi.cm()] = afi.jd(),
        [afi.cn()] = afi.jE(),
        [afi.co()] = afi.je(),
        [afi.cp()] = afi.jF(),
        [afi.cq()] = afi.jf(),
        [afi.Dp()] = afi.jG(),
        [afi.Dr()] = afi.jg(),
        [afi.Di()] = afi.jH(),
        [afi.cz()] = afi.jh(),
        [afi.Da()] = afi.jI(),
        [afi.Dl()] = afi.ji(),
        [afi.Dm()] = afi.jJ(),
        [afi.Dn()] = afi.jj(),
        [afi.Do()] = afi.jK(),
        [afi.Ds()] = afi.jk(),
        [afi.DT()] = afi.jL(),
        [afi.Fp()] = afi.jl(),
        [afi.DU()] = afi.jM()
    };
}
