/*
 * Provides the built-in list of room codes for the standard named in StandardName. The list is one
 * static string array, and every entry is the string that a Messages accessor returns. The class
 * has no methods, so callers read Codes directly. The array is filled once, when the class is
 * first touched, by calling each accessor in source order.
 */
using Messages = Localization.Messages;

namespace ApartmentValidation
{
    /// <summary>
    /// Built-in code list of the МССК 5.0 standard.
    /// </summary>
    internal static class RoomCodeList
    {
        /// <summary>
        /// Specification name of the built-in list.
        /// </summary>
        public const string StandardName = "МССК 5.0";

        /// <summary>
        /// The static initializer builds these entries, so each accessor runs once per process and
        /// its result is kept. Anything an accessor would return later never reaches this array.
        /// readonly fixes only the array reference: any code in the assembly can still overwrite an
        /// element, and every reader sees that change. Elements keep the order written here. Code
        /// that stores an index into this array depends on entries staying in place, because
        /// inserting or removing one shifts every entry after it.
        /// </summary>
        public static readonly string[] Codes =
        {
            Messages.rc(), Messages.rD(), Messages.rd(), Messages.rE(), Messages.re(), Messages.rF(), Messages.rf(), Messages.rG(), Messages.rg(), Messages.rH(), Messages.rh(), Messages.rI(), Messages.ri(), Messages.rJ(), Messages.rj(), Messages.rK(), Messages.rk(), Messages.rL(), Messages.rl(), Messages.rM(), Messages.rm(),
            Messages.rN(), Messages.rn(), Messages.rO(), Messages.ro(), Messages.rP(), Messages.rp(), Messages.rQ(), Messages.rq(), Messages.rR(), Messages.rr(), Messages.rS(), Messages.rs(), Messages.rT(), Messages.rt(), Messages.rU(), Messages.ru(), Messages.rV(), Messages.rv(), Messages.rW(), Messages.rw(), Messages.rX(), Messages.rx(), Messages.rY(), Messages.ry(), Messages.rZ(), Messages.rz(),
            Messages.SA(), Messages.Sa(), Messages.SB(), Messages.Sb(), Messages.SC(), Messages.Sc(), Messages.SD(), Messages.Sd(), Messages.SE(), Messages.Se(), Messages.SF(), Messages.Sf(), Messages.SG(), Messages.Sg(), Messages.SH(), Messages.Sh(), Messages.SI(), Messages.Si(), Messages.SJ(), Messages.Sj(), Messages.SK(), Messages.Sk(), Messages.SL(), Messages.Sl(), Messages.SM(), Messages.Sm(),
            Messages.SN(), Messages.Sn(), Messages.SO(), Messages.So(), Messages.SP(), Messages.Sp(), Messages.SQ(), Messages.Sq(), Messages.SR(), Messages.Sr(), Messages.SS(), Messages.Ss(), Messages.ST(), Messages.St(), Messages.SU(), Messages.Su(), Messages.SV(), Messages.Sv(), Messages.SW(), Messages.Sw(), Messages.SX(), Messages.Sx(), Messages.SY(), Messages.Sy(), Messages.SZ(), Messages.Sz(),
            Messages.sA(), Messages.sa(), Messages.sB(), Messages.sb(), Messages.sC(), Messages.sc(), Messages.sD(), Messages.sd(), Messages.sE(), Messages.se(), Messages.sF(), Messages.sf(), Messages.sG(), Messages.sg(), Messages.sH(), Messages.sh(), Messages.sI(), Messages.si(), Messages.sJ(), Messages.sj(), Messages.sK(), Messages.sk(), Messages.sL(), Messages.sl(), Messages.sM(), Messages.sm(),
            Messages.sN(), Messages.sn(), Messages.sO(), Messages.so(), Messages.sP(), Messages.sp(), Messages.sQ(), Messages.sq(), Messages.sR(), Messages.sr(), Messages.sS(), Messages.ss(), Messages.sT(), Messages.st(), Messages.sU(), Messages.su(), Messages.sV(), Messages.sv(), Messages.sW(), Messages.sw(), Messages.sX(), Messages.sx(), Messages.sY(), Messages.sy(), Messages.sZ(), Messages.sz(),
            Messages.TA(), Messages.Ta(), Messages.TB(), Messages.Tb(), Messages.TC(), Messages.Tc(), Messages.TD(), Messages.Td(), Messages.TE(), Messages.Te(), Messages.TF(), Messages.Tf(), Messages.TG(), Messages.Tg(), Messages.TH(), Messages.Th(), Messages.TI(), Messages.Ti(), Messages.TJ(), Messages.Tj(), Messages.TK(), Messages.Tk(), Messages.TL(), Messages.Tl(), Messages.TM(), Messages.Tm(),
            Messages.TN(), Messages.Tn(), Messages.TO(), Messages.To(), Messages.TP(), Messages.Tp(), Messages.TQ(), Messages.Tq(), Messages.TR(), Messages.Tr(), Messages.TS(), Messages.Ts(), Messages.TT(), Messages.Tt(), Messages.TU(), Messages.Tu(), Messages.TV(), Messages.Tv(), Messages.TW(), Messages.Tw(), Messages.TX(), Messages.Tx(), Messages.TY(), Messages.Ty(), Messages.TZ(), Messages.Tz(),
            Messages.tA(), Messages.ta(), Messages.tB(), Messages.tb(), Messages.tC(), Messages.tc(), Messages.tD(), Messages.td(), Messages.tE(), Messages.te(), Messages.tF(), Messages.tf(), Messages.tG(), Messages.tg(), Messages.tH(), Messages.th(), Messages.tI(), Messages.ti(), Messages.tJ(), Messages.tj(), Messages.tK(), Messages.tk(), Messages.tL(), Messages.tl(), Messages.tM(), Messages.tm(),
            Messages.tN(), Messages.tn(), Messages.tO(), Messages.to(), Messages.tP(), Messages.tp(), Messages.tQ(), Messages.tq(), Messages.tR(), Messages.tr(), Messages.tS(), Messages.ts(), Messages.tT(), Messages.tt(), Messages.tU(), Messages.tu(), Messages.tV(), Messages.tv(), Messages.tW(), Messages.tw(), Messages.tX(), Messages.tx(), Messages.tY(), Messages.ty(), Messages.tZ(), Messages.tz(),
            Messages.UA(), Messages.Ua(), Messages.UB(), Messages.Ub(), Messages.UC(), Messages.Uc(), Messages.UD(), Messages.Ud(), Messages.UE(), Messages.Ue(), Messages.UF(), Messages.Uf(), Messages.UG(), Messages.Ug(), Messages.UH(), Messages.Uh(), Messages.UI(), Messages.Ui(), Messages.UJ(), Messages.Uj(), Messages.UK(), Messages.Uk(), Messages.UL(), Messages.Ul(), Messages.UM(), Messages.Um(),
            Messages.UN(), Messages.Un(), Messages.UO(), Messages.Uo(), Messages.UP(), Messages.Up(), Messages.UQ(), Messages.Uq(), Messages.UR(), Messages.Ur(), Messages.US(), Messages.Us(), Messages.UT(), Messages.Ut(), Messages.UU(), Messages.Uu(), Messages.UV(), Messages.Uv(), Messages.UW(), Messages.Uw(), Messages.UX(), Messages.Ux(), Messages.UY(), Messages.Uy(), Messages.UZ(), Messages.Uz(),
            Messages.uA(), Messages.ua(), Messages.uB(), Messages.ub(), Messages.uC(), Messages.uc(), Messages.uD(), Messages.ud(), Messages.uE(), Messages.ue(), Messages.uF(), Messages.uf(), Messages.uG(), Messages.ug(), Messages.uH(), Messages.uh(), Messages.uI(), Messages.ui(), Messages.uJ(), Messages.uj(), Messages.uK(), Messages.uk(), Messages.uL(), Messages.ul(), Messages.uM(), Messages.um(),
            Messages.uN(), Messages.un(), Messages.uO(), Messages.uo(), Messages.uP(), Messages.up(), Messages.uQ(), Messages.uq(), Messages.uR(), Messages.ur(), Messages.uS(), Messages.us(), Messages.uT(), Messages.ut(), Messages.uU(), Messages.uu(), Messages.uV(), Messages.uv(), Messages.uW(), Messages.uw(), Messages.uX(), Messages.ux(), Messages.uY(), Messages.uy(), Messages.uZ(), Messages.uz(),
            Messages.VA(), Messages.Va(), Messages.VB(), Messages.Vb(), Messages.VC(), Messages.Vc(), Messages.VD(), Messages.Vd(), Messages.VE(), Messages.Ve(), Messages.VF(), Messages.Vf(), Messages.VG(), Messages.Vg(), Messages.VH(), Messages.Vh(), Messages.VI(), Messages.Vi(), Messages.VJ(), Messages.Vj(), Messages.VK(), Messages.Vk(), Messages.VL(), Messages.Vl(), Messages.VM(), Messages.Vm(),
            Messages.VN(), Messages.Vn(), Messages.VO(), Messages.Vo(), Messages.VP(), Messages.Vp(), Messages.VQ(), Messages.Vq(), Messages.VR(), Messages.Vr(), Messages.VS(), Messages.Vs(), Messages.VT(), Messages.Vt(), Messages.VU(), Messages.Vu(), Messages.VV(), Messages.Vv(), Messages.VW(), Messages.Vw(), Messages.VX(), Messages.Vx(), Messages.VY(), Messages.Vy(), Messages.VZ(), Messages.Vz(),
            Messages.vA(), Messages.va(), Messages.vB(), Messages.vb(), Messages.vC(), Messages.vc(), Messages.vD(), Messages.vd(), Messages.vE(), Messages.ve(), Messages.vF(), Messages.vf(), Messages.vG(), Messages.vg(), Messages.vH(), Messages.vh(), Messages.vI(), Messages.vi(), Messages.vJ(), Messages.vj(), Messages.vK(), Messages.vk(), Messages.vL(), Messages.vl(), Messages.vM(), Messages.vm(),
            Messages.vN(), Messages.vn(), Messages.vO(), Messages.vo(), Messages.vP(), Messages.vp(), Messages.vQ(), Messages.vq(), Messages.vR(), Messages.vr(), Messages.vS(), Messages.vs(), Messages.vT(), Messages.vt(), Messages.vU(), Messages.vu(), Messages.vV(), Messages.vv(), Messages.vW(), Messages.vw(), Messages.vX(), Messages.vx(), Messages.vY(), Messages.vy(), Messages.vZ(), Messages.vz(),
            Messages.WA(), Messages.Wa(), Messages.WB(), Messages.Wb(), Messages.WC(), Messages.Wc(), Messages.WD(), Messages.Wd(), Messages.WE(), Messages.We(), Messages.WF(), Messages.Wf(), Messages.WG(), Messages.Wg(), Messages.WH(), Messages.Wh(), Messages.WI(), Messages.Wi(), Messages.WJ(), Messages.Wj(), Messages.WK(), Messages.Wk(), Messages.WL(), Messages.Wl(), Messages.WM(), Messages.Wm(),
            Messages.WN(), Messages.Wn(), Messages.WO(), Messages.Wo(), Messages.WP(), Messages.Wp(), Messages.WQ(), Messages.Wq(), Messages.WR(), Messages.Wr(), Messages.WS(), Messages.Ws(), Messages.WT(), Messages.Wt(), Messages.WU(), Messages.Wu(), Messages.WV(), Messages.Wv(), Messages.WW(), Messages.Ww(), Messages.WX(), Messages.Wx(), Messages.WY(), Messages.Wy(), Messages.WZ(), Messages.Wz(),
            Messages.wA(), Messages.wa(), Messages.wB(), Messages.wb(), Messages.wC(), Messages.wc(), Messages.wD(), Messages.wd(), Messages.wE(), Messages.we(), Messages.wF(), Messages.wf(), Messages.wG(), Messages.wg(), Messages.wH(), Messages.wh(), Messages.wI(), Messages.wi(), Messages.wJ(), Messages.wj(), Messages.wK(), Messages.wk(), Messages.wL(), Messages.wl(), Messages.wM(), Messages.wm(),
            Messages.wN(), Messages.wn(), Messages.wO(), Messages.wo(), Messages.wP(), Messages.wp(), Messages.wQ(), Messages.wq(), Messages.wR(), Messages.wr(), Messages.wS(), Messages.ws(), Messages.wT(), Messages.wt(), Messages.wU(), Messages.wu(), Messages.wV(), Messages.wv(), Messages.wW(), Messages.ww(), Messages.wX(), Messages.wx(), Messages.wY(), Messages.wy(), Messages.wZ(), Messages.wz(),
            Messages.XA(), Messages.Xa(), Messages.XB(), Messages.Xb(), Messages.XC(), Messages.Xc(), Messages.XD(), Messages.Xd(), Messages.XE(), Messages.Xe(), Messages.XF(), Messages.Xf(), Messages.XG(), Messages.Xg(), Messages.XH(), Messages.Xh(), Messages.XI(), Messages.Xi(), Messages.XJ(), Messages.Xj(), Messages.XK(), Messages.Xk(), Messages.XL(), Messages.Xl(), Messages.XM(), Messages.Xm(),
            Messages.XN(), Messages.Xn(), Messages.XO(), Messages.Xo(), Messages.XP(), Messages.Xp(), Messages.XQ(), Messages.Xq(), Messages.XR(), Messages.Xr(), Messages.XS(), Messages.Xs(), Messages.XT(), Messages.Xt(), Messages.XU(), Messages.Xu(), Messages.XV(), Messages.Xv(), Messages.XW(), Messages.Xw(), Messages.XX(), Messages.Xx(), Messages.XY(), Messages.Xy(), Messages.XZ(), Messages.Xz(),
            Messages.xA(), Messages.xa(), Messages.xB(), Messages.xb(), Messages.xC(), Messages.xc(), Messages.xD(), Messages.xd(), Messages.xE(), Messages.xe(), Messages.xF(), Messages.xf(), Messages.xG(), Messages.xg(), Messages.xH(), Messages.xh(), Messages.xI(), Messages.xi(), Messages.xJ(), Messages.xj(),
        };
    }
}
