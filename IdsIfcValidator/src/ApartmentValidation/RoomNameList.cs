/*
 * Provides the built-in list of room names as a single static string array. It is built the same
 * way as the code list: each element is the string a Messages accessor returns, taken once when
 * the class is first used.
 */
using Messages = Localization.Messages;

namespace ApartmentValidation
{
    /// <summary>
    /// Built-in list of room names.
    /// </summary>
    internal static class RoomNameList
    {
        /// <summary>
        /// Nothing here ties a name to a code by position, and this array and Codes are written
        /// with different numbers of entries. A name at index i is therefore not known to belong to
        /// the code at index i. Element order is the source order, and readonly protects only the
        /// reference, so elements can still be reassigned from inside the assembly.
        /// </summary>
        public static readonly string[] Names =
        {
            Messages.xK(), Messages.xk(), Messages.xL(), Messages.xl(), Messages.xM(), Messages.xm(),
            Messages.xN(), Messages.xn(), Messages.xO(), Messages.xo(), Messages.xP(), Messages.xp(), Messages.xQ(), Messages.xq(), Messages.xR(), Messages.xr(), Messages.xS(), Messages.xs(), Messages.xT(), Messages.xt(), Messages.xU(), Messages.xu(), Messages.xV(), Messages.xv(), Messages.xW(), Messages.xw(), Messages.xX(), Messages.xx(), Messages.xY(), Messages.xy(), Messages.xZ(), Messages.xz(),
            Messages.YA(), Messages.Ya(), Messages.YB(), Messages.Yb(), Messages.YC(), Messages.Yc(), Messages.YD(), Messages.Yd(), Messages.YE(), Messages.Ye(), Messages.YF(), Messages.Yf(), Messages.YG(), Messages.Yg(), Messages.YH(), Messages.Yh(), Messages.YI(), Messages.Yi(), Messages.YJ(), Messages.Yj(), Messages.YK(), Messages.Yk(), Messages.YL(), Messages.Yl(), Messages.YM(), Messages.Ym(),
            Messages.YN(), Messages.Yn(), Messages.YO(), Messages.Yo(), Messages.YP(), Messages.Yp(), Messages.YQ(), Messages.Yq(), Messages.YR(), Messages.Yr(), Messages.YS(), Messages.Ys(), Messages.YT(), Messages.Yt(), Messages.YU(), Messages.Yu(), Messages.YV(), Messages.Yv(), Messages.YW(), Messages.Yw(), Messages.YX(), Messages.Yx(), Messages.YY(), Messages.Yy(), Messages.YZ(), Messages.Yz(),
            Messages.yA(), Messages.ya(), Messages.yB(), Messages.yb(), Messages.yC(), Messages.yc(), Messages.yD(), Messages.yd(), Messages.yE(), Messages.ye(), Messages.yF(), Messages.yf(), Messages.yG(), Messages.yg(), Messages.yH(), Messages.yh(), Messages.yI(), Messages.yi(), Messages.yJ(), Messages.yj(), Messages.yK(), Messages.yk(), Messages.yL(), Messages.yl(), Messages.yM(), Messages.ym(),
            Messages.yN(), Messages.yn(), Messages.yO(), Messages.yo(), Messages.yP(), Messages.yp(), Messages.yQ(), Messages.yq(), Messages.yR(), Messages.yr(), Messages.yS(), Messages.ys(), Messages.yT(), Messages.yt(), Messages.yU(), Messages.yu(), Messages.yV(), Messages.yv(), Messages.yW(), Messages.yw(), Messages.yX(), Messages.yx(), Messages.yY(), Messages.yy(), Messages.yZ(), Messages.yz(),
            Messages.ZA(), Messages.Za(), Messages.ZB(), Messages.Zb(), Messages.ZC(), Messages.Zc(), Messages.ZD(), Messages.Zd(), Messages.ZE(), Messages.Ze(), Messages.ZF(), Messages.Zf(), Messages.ZG(), Messages.Zg(), Messages.ZH(), Messages.Zh(), Messages.ZI(), Messages.Zi(), Messages.ZJ(), Messages.Zj(), Messages.ZK(), Messages.Zk(), Messages.ZL(), Messages.Zl(), Messages.ZM(), Messages.Zm(),
            Messages.ZN(), Messages.Zn(), Messages.ZO(), Messages.Zo(), Messages.ZP(), Messages.Zp(), Messages.ZQ(), Messages.Zq(), Messages.ZR(), Messages.Zr(), Messages.ZS(), Messages.Zs(), Messages.ZT(), Messages.Zt(), Messages.ZU(), Messages.Zu(), Messages.ZV(), Messages.Zv(), Messages.ZW(), Messages.Zw(), Messages.ZX(), Messages.Zx(), Messages.ZY(), Messages.Zy(), Messages.ZZ(), Messages.Zz(),
            Messages.zA(), Messages.za(), Messages.zB(), Messages.zb(), Messages.zC(), Messages.zc(), Messages.zD(), Messages.zd(), Messages.zE(), Messages.ze(), Messages.zF(), Messages.zf(), Messages.zG(), Messages.zg(), Messages.zH(), Messages.zh(), Messages.zI(), Messages.zi(), Messages.zJ(), Messages.zj(), Messages.zK(), Messages.zk(), Messages.zL(), Messages.zl(), Messages.zM(), Messages.zm(),
            Messages.zN(), Messages.zn(), Messages.zO(), Messages.zo(), Messages.zP(), Messages.zp(), Messages.zQ(), Messages.zq(), Messages.zR(), Messages.zr(), Messages.zS(), Messages.zs(), Messages.zT(), Messages.zt(), Messages.zU(), Messages.zu(), Messages.zV(), Messages.zv(), Messages.zW(), Messages.zw(), Messages.zX(), Messages.zx(), Messages.zY(), Messages.zy(), Messages.zZ(), Messages.zz(),
            Messages.aAA(), Messages.aAa(), Messages.aAB(), Messages.aAb(), Messages.aAC(), Messages.aAc(), Messages.aAD(), Messages.aAd(), Messages.aAE(), Messages.aAe(), Messages.aAF(), Messages.aAf(), Messages.aAG(), Messages.aAg(), Messages.aAH(), Messages.aAh(), Messages.aAI(), Messages.aAi(), Messages.aAJ(), Messages.aAj(), Messages.aAK(), Messages.aAk(), Messages.aAL(), Messages.aAl(), Messages.aAM(), Messages.aAm(),
            Messages.aAN(), Messages.aAn(), Messages.aAO(), Messages.aAo(), Messages.aAP(), Messages.aAp(), Messages.aAQ(), Messages.aAq(), Messages.aAR(), Messages.aAr(), Messages.aAS(), Messages.aAs(), Messages.aAT(), Messages.aAt(), Messages.aAU(), Messages.aAu(), Messages.aAV(), Messages.aAv(), Messages.aAW(), Messages.aAw(), Messages.aAX(), Messages.aAx(), Messages.aAY(), Messages.aAy(), Messages.aAZ(), Messages.aAz(),
            Messages.aaA(), Messages.aaa(), Messages.aaB(), Messages.aab(), Messages.aaC(), Messages.aac(), Messages.aaD(), Messages.aad(), Messages.aaE(), Messages.aae(), Messages.aaF(), Messages.aaf(), Messages.aaG(), Messages.aag(), Messages.aaH(), Messages.aah(), Messages.aaI(), Messages.aai(), Messages.aaJ(), Messages.aaj(), Messages.aaK(), Messages.aak(), Messages.aaL(), Messages.aal(), Messages.aaM(), Messages.aam(),
            Messages.aaN(), Messages.aan(), Messages.aaO(), Messages.aao(), Messages.aaP(), Messages.aap(), Messages.aaQ(), Messages.aaq(), Messages.aaR(), Messages.aar(), Messages.aaS(), Messages.aas(), Messages.aaT(), Messages.aat(), Messages.aaU(), Messages.aau(), Messages.aaV(), Messages.aav(), Messages.aaW(), Messages.aaw(), Messages.aaX(), Messages.aax(), Messages.aaY(), Messages.aay(), Messages.aaZ(), Messages.aaz(),
            Messages.aBA(), Messages.aBa(), Messages.aBB(), Messages.aBb(), Messages.aBC(), Messages.aBc(), Messages.aBD(), Messages.aBd(), Messages.aBE(), Messages.aBe(), Messages.aBF(), Messages.aBf(), Messages.aBG(), Messages.aBg(), Messages.aBH(), Messages.aBh(), Messages.aBI(), Messages.aBi(), Messages.aBJ(), Messages.aBj(), Messages.aBK(), Messages.aBk(), Messages.aBL(), Messages.aBl(), Messages.aBM(), Messages.aBm(),
            Messages.aBN(), Messages.aBn(), Messages.aBO(), Messages.aBo(), Messages.aBP(), Messages.aBp(), Messages.aBQ(),
        };
    }
}
