/*
 * Two static routines exercise IwVariationalSurface end to end. Each builds a flat 10 by 10
 * bilinear surface in the z = 0 plane and uses it as the solver's base, then sets stretching and
 * bending stiffness and adds constraints. Each then solves with CreateVariationalSurface, prints
 * the four energy values it returns and draws the geometry through Gfx. Test1 rebuilds the same
 * point and curve constraints ten times and varies only the stiffness pair. TestPoints fits one
 * surface to an 11 by 11 grid of height samples. HiPerfTimer t1 is restarted after each phase,
 * while t2 times everything after the base surface is built.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;



namespace Teltazo.SolidsSharp.Construction
{
    public class VariationalSurfaceTest
    {


        /// <summary>
        /// Every pass rebuilds the base, the solver and all constraints from scratch, so passes
        /// differ only in the alpha and beta values taken from the arrays below.
        /// </summary>
        public static void Test1()
        {
            
            // a and b are read as pairs by the loop index, and the loop expects both arrays to
            // hold ten entries. For example, pass 4 uses alpha 0.0001 with beta 1, and pass 5
            // reverses the balance with alpha 1 and beta 0.0001.
            double[] a = { 0, 0.1, 1, 0.5, 0.0001, 1, 1, 1, 1, 1 };
            double[] b = { 1, 1, 0.1, 0.5, 1, 0.0001, 0.01, 0.001, 0.0005, 0.0001 };


            for (int i = 0; i < 10; i++)
            {

                // t1 starts before the base surface is built and t2 only after it, so the TOTAL
                // figure excludes building the base.
                HiPerfTimer t1 = new HiPerfTimer();
                t1.Start();

                // create a bilinear surface
                IwBSplineSurface ssb1;
                // These corners give a flat square spanning 0 to 10 in x and y. The copy s1 made
                // from it is what the solver receives as its base.
                IwBSplineSurface.CreateBilinearSurface(new IwVector3d(0, 0, 0), new IwVector3d(10, 0, 0), new IwVector3d(0, 10, 0),
                                                       new IwVector3d(10, 10, 0), out ssb1);
                IwSurface s1;
                ssb1.CopyAndAddAnalytics(out s1);

                HiPerfTimer t2 = new HiPerfTimer();
                t2.Start();

                 // create a variational surface
                 // number of points, b-spline degree,
                 // number of b-spline intervals
                int points = 3;
                int degree = 1;
                int intervals = 4;
                
                // The same interval count is passed for both parameter directions.
                IwVariationalSurface s = new IwVariationalSurface(points, degree, intervals, intervals, s1, 0.0001, false);

                // set scale factor for curvature penalty term
                s.m_curvePenaltyValue = s.m_curvePenaltyValue*1;
                
                // Passing true forces a garbage collection first, so the figure reflects the live
                // heap once the solver exists.
                Console.WriteLine("Memory usage: " + GC.GetTotalMemory(true));

                IwExtent2d d1 = s.SolvingSurface.NaturalUVDomain;

                // set alpha and beta for solving surface
                s.m_alphaStreatchingStiffness = a[i];
                s.m_betaBendingStiffness = b[i];

                // add point constraints
                IwTArray<IwVector3d> pc = new IwTArray<IwVector3d>();
                IwTArray<double> pw = new IwTArray<double>();
                // The point (5, 0, 0) is the midpoint of the base's y = 0 edge. The vector nt is
                // drawn in red from there so the result can be compared with it.
                IwVector3d nt = new IwVector3d(0, -1, 1);
                IwVector3d mypts = new IwVector3d(5, 0, 0);
                s.AddPointWithOptionalNormalConstraint(mypts, null, 1,nt, 1, false);
                Gfx.Red();
                nt.Draw(mypts);

                // pc and pw are parallel lists with one weight per point, all weights 1. Corner
                // (0, 0, 0) is raised to (0, 0, 2) while the other three corners stay at z = 0.
                // The five remaining points are the endpoints of the constraint curves built
                // below, so points and curves agree where they meet.
                pc.Add(new IwVector3d(10, 10, 0));
                pw.Add(1);
                pc.Add(new IwVector3d(0, 10, 0));
                pw.Add(1);
                pc.Add(new IwVector3d(10, 0, 0));
                pw.Add(1);
                pc.Add(new IwVector3d(0, 0, 2));
                pw.Add(1);
                pc.Add(new IwVector3d(5, 5.5, 2));
                pw.Add(1);
                pc.Add(new IwVector3d(5.5, 5.5, 2));
                pw.Add(1);
                pc.Add(new IwVector3d(9, 9, 2));
                pw.Add(1);
                pc.Add(new IwVector3d(8, 4, 2));
                pw.Add(1);
                pc.Add(new IwVector3d(3, 0.9, 2.2));
                pw.Add(1);
                s.AddPointConstraints(pc, pw);

                t1.ShowAndReStart("Setting up simulation");

                IwTArray<IwVector3d> cp = new IwTArray<IwVector3d>();
                IwTArray<IwVector3d> ct = new IwTArray<IwVector3d>();
                IwTArray<IwVector3d> cn = new IwTArray<IwVector3d>();

                // These six points lie within 0.00005 of each other along x, so the fitted curve
                // ss0 is nearly a single point at (5, 0, 0).
                cp.Add(new IwVector3d(5, 0, 0));
                cp.Add(new IwVector3d(5.00001, 0, 0));
                cp.Add(new IwVector3d(5.00002, 0, 0));
                cp.Add(new IwVector3d(5.00003, 0, 0));
                cp.Add(new IwVector3d(5.00004, 0, 0));
                cp.Add(new IwVector3d(5.00005, 0, 0));
                
                IwBSplineCurve.CreateApproximatingCurve(6, IwCurveParameterizationType.Uniform, 3, 3, cp, null, ct, cn, out IwBSplineCurve ss0, false);

                // transformation of normal curve
                IwCurve xx;
                ss0.Copy(out xx);
                // The placement direction (0, -1, 1) matches nt, the normal given to the point
                // constraint above.
                IwAxis2Placement ax = new IwAxis2Placement(new IwVector3d(0, -1, 1));
                xx.Transform(ax);

                IwBSplineSurface ssr;
                IwBSplineSurface.CreateRuledSurface(ss0, xx as IwBSplineCurve, IwSrfParamType.VDirection, out ssr);
                


                // cp and ct are shared by every curve, so they are cleared before each refill. cn
                // is never filled and is passed empty every time.
                cp.ReSet();  ct.ReSet();

                cp.Add(new IwVector3d(0, 0, 2));
                cp.Add(new IwVector3d(1, 1.1, 2.2));
                cp.Add(new IwVector3d(2, 2.2, 2.6));
                cp.Add(new IwVector3d(3, 3.3, 2.8));
                cp.Add(new IwVector3d(4, 4.4, 2.2));
                cp.Add(new IwVector3d(5, 5.5, 2));
                ct.Add(new IwVector3d(2, 10, 0));
                ct.Add(new IwVector3d(10, 10, 0));
                
                // ss1 runs from (0, 0, 2) to (5, 5.5, 2), rising to z = 2.8 in between.
                IwBSplineCurve.CreateApproximatingCurve(6, IwCurveParameterizationType.Uniform, 3, 3, cp, null, ct, cn, out IwBSplineCurve ss1, false);




                cp.ReSet();  ct.ReSet();

                cp.Add(new IwVector3d(5.5, 5.5, 2));
                cp.Add(new IwVector3d(6, 6.5, 2.2));
                cp.Add(new IwVector3d(7, 6.9, 2.6));
                cp.Add(new IwVector3d(8, 7.2, 2.8));
                cp.Add(new IwVector3d(8, 8.3, 2.2));
                cp.Add(new IwVector3d(9, 9, 2));
                ct.Add(new IwVector3d(10, 3, 0));
                ct.Add(new IwVector3d(10, 0, 0));
                
                // ss4 starts at (5.5, 5.5, 2) and not at the end of ss1, so a gap of 0.5 in x
                // separates the two curves.
                IwBSplineCurve.CreateApproximatingCurve(6, IwCurveParameterizationType.Uniform, 3, 3, cp, null, ct, cn, out IwBSplineCurve ss4, false);


                cp.ReSet();  ct.ReSet();

                cp.Add(new IwVector3d(9, 9, 2));
                cp.Add(new IwVector3d(9, 8, 2.2));
                cp.Add(new IwVector3d(9.5, 7, 2.3));
                cp.Add(new IwVector3d(8, 6, 2.2));
                cp.Add(new IwVector3d(9, 5, 2.2));
                cp.Add(new IwVector3d(8, 4, 2));
                ct.Add(new IwVector3d(0, -10, 0));
                ct.Add(new IwVector3d(0, -10, 0));
                
                // ss2 begins where ss4 ends, at (9, 9, 2), and ss3 below begins where ss2 ends, at
                // (8, 4, 2), giving one connected chain that ends at (3, 0.9, 2.2).
                IwBSplineCurve.CreateApproximatingCurve(6, IwCurveParameterizationType.Uniform, 3, 3, cp, null, ct, cn, out IwBSplineCurve ss2, false);

                

                cp.ReSet();  ct.ReSet();

                cp.Add(new IwVector3d(8, 4, 2));
                cp.Add(new IwVector3d(8, 3, 1.8));
                cp.Add(new IwVector3d(6, 2, 2.2));
                cp.Add(new IwVector3d(5, 1, 2.3));
                cp.Add(new IwVector3d(4, 1, 2.6));
                cp.Add(new IwVector3d(3, 0.9, 2.2));
                ct.Add(new IwVector3d(-5,0, 0));
                ct.Add(new IwVector3d(-5, -2, 0));

                IwBSplineCurve.CreateApproximatingCurve(6, IwCurveParameterizationType.Uniform, 3, 3, cp, null, ct, cn, out IwBSplineCurve ss3, false);


                // needed for curve constraint as input

                IwCurve xx4;
                ss1.Copy(out xx4);
                IwAxis2Placement ax2 = new IwAxis2Placement(new IwVector3d(1, -1, 4));
                xx4.Transform(ax2);

                IwBSplineSurface ssr2;
                IwBSplineSurface.CreateRuledSurface(ss1, xx4 as IwBSplineCurve, IwSrfParamType.VDirection, out ssr2);

                // With ssr2 cleared, the ss1 constraint gets a null surface just like the other
                // three, and only its weight of 0.001 differs.
                ssr2 = null;

                s.AddCurveWithOptionalNormalConstraint(ss1, 1, ssr2, 0.001);
                s.AddCurveWithOptionalNormalConstraint(ss4, 1, null, 1);
                s.AddCurveWithOptionalNormalConstraint(ss2, 1, null, 1);
                s.AddCurveWithOptionalNormalConstraint(ss3, 1, null, 1);


                t1.ShowAndReStart("Setting up curve constraints");
                
                // create variational surface object
                double se_e, se_s, se_b, se_all;
                // The four out values are the energy terms printed below to five decimals.
                var ss = s.CreateVariationalSurface(true, out se_e, out se_s, out se_b, out se_all);


                t1.ShowAndReStart("Simulation for variational surface");
                t2.ShowAndReStart("TOTAL");

                Console.WriteLine("SE_e: {0:F5} | SE_s {1:F5} | SE_b {2:F5} | SE_all {3:F5} ", se_e, se_s, se_b, se_all);


                Gfx.Red();
                ss1.Draw();
                ss4.Draw();
                ss2.Draw();
                ss3.Draw();

                Gfx.Yellow(); 
                // The solved result is drawn in yellow and the solver's newSolvingSurface in
                // purple, so both can be compared against the red curves and points.
                ss.DrawWithKnots();
                Gfx.Purple();
                s.newSolvingSurface.DrawWithKnots();
                
                Gfx.Red();
                // Only the nine pc points are drawn here, because the normal-constrained point was
                // drawn earlier together with nt.
                foreach (IwVector3d v in pc)
                    v.Draw();

                Gfx.Show(false);
                Gfx.Draw(false);

            }

            Gfx.Show(false);
        }


        /// <summary>
        /// The fit targets a dense grid of 121 sampled heights rather than sparse points and
        /// curves.
        /// </summary>
        public static void TestPoints()
        {

            HiPerfTimer t1 = new HiPerfTimer();
            t1.Start();

            // create a bilinear surface
            IwBSplineSurface ssb1;
            IwBSplineSurface.CreateBilinearSurface(new IwVector3d(0, 0, 0), new IwVector3d(10, 0, 0), new IwVector3d(0, 10, 0),
                                                   new IwVector3d(10, 10, 0), out ssb1);
            IwSurface s1;
            ssb1.CopyAndAddAnalytics(out s1);

            HiPerfTimer t2 = new HiPerfTimer();
            t2.Start();

            // create a variational surface   

            IwVariationalSurface s = new IwVariationalSurface(5, 6, 6, 2, s1, 0.0001, false);
            IwExtent2d d1 = s.SolvingSurface.NaturalUVDomain;

            // Bending stiffness is set well above stretching stiffness, 0.9 against 0.01.
            s.m_alphaStreatchingStiffness = 0.01;
            s.m_betaBendingStiffness = 0.9;

            // calculate K matrix
            s.CalculateKMatrix();
            t1.ShowAndReStart("Setting up Surface for Test Points");
            // add point contstraints
            IwTArray<IwVector3d> cp = new IwTArray<IwVector3d>();
            IwTArray<double> pw = new IwTArray<double>();

            IwExtent2d d = ssb1.NaturalUVDomain;
            // k has 11 entries, one for each index 0 to 10 used by both loops. Its profile is
            // symmetric and peaks at 2.04 at index 5. Since z = k[i] + k[j], the corners are 0, an
            // edge midpoint (i = 0, j = 5) is 2.04 and the centre (5, 5) is 4.08.
            double[] k = { 0, 1, 1.5, 1.75, 2, 2.04, 2, 1.75, 1.5, 1, 0 };
            for (int i = 0; i <= 10; i++)
                for (int j = 0; j <= 10; j++)
                {
                    IwVector3d p;
                    // Multiplying by 1.0 makes the division floating point. Integer division would
                    // send every i below 10 to 0, so the fractions would collapse to 0 or 1. The
                    // fractions are mapped into the base surface's own UV domain.
                    IwVector2d uv = d.Evaluate(1.0 * i / 10, 1.0 * j / 10);
                    ssb1.EvaluatePoint(uv, out p);

                    // x and y come from the flat base surface, and only the height is replaced.
                    p.z = k[i] + k[j];

                    cp.Add(p);
                    pw.Add(1);
                }


            // This adds all 121 points, each with weight 1.
            s.AddPointConstraints(cp, pw);


            t1.ShowAndReStart("Setting up simulation");
            // create variational surface object


            var ss = s.CreateVariationalSurface(true, out double se_e, out double se_s, out double se_b, out double se_all);


            t1.ShowAndReStart("Simulation for variational surface");
            t2.ShowAndReStart("TOTAL");
            Console.WriteLine("SE_e: {0:F5} | SE_s {1:F5} | SE_b {2:F5} | SE_all {3:F5} ", se_e, se_s, se_b, se_all);

            Gfx.Red();
            Gfx.Cyan();
            Gfx.Blue();
            Gfx.Yellow();
            ss.DrawWithKnots();

            Gfx.Red();
            // The 121 sampled targets are drawn so they can be compared with the fitted surface.
            foreach (IwVector3d v in cp)
                v.Draw();

            Gfx.Show(false);
            Gfx.Draw(false);



        }



    }
}
