using System;
using System.Collections.Generic;

namespace DNAParse.NetworkGraph
{
    /// <summary>
    /// ForceAtlas2 layout. Edges are springs (linear or LinLog attraction); all node pairs
    /// apply a repulsion proportional to mass product / distance (Barnes-Hut tree, default theta
    /// 1.2); a gravity pull toward the layout centre keeps the disconnected bits around; a speed
    /// controller and per-node oscillation damping guarantee convergence. Mass = degree + 1.
    ///
    /// The optional <c>sideOf</c> argument is a per-node ±1 tug toward a paternal (+1) or
    /// maternal (-1) side along the x axis.
    ///
    /// Determinism: seeded RNG, no time-dependent input anywhere.
    /// </summary>
    public sealed class ForceAtlas2Layout
    {
        private readonly int _n;
        private readonly int[] _edgeA, _edgeB;
        private readonly double[] _edgeWeight;
        private readonly int[] _side;          // per-node ±1 pull for the sideOf spokes; null if unbiased
        private readonly double[] _mass;        // = degree + 1
        private readonly double[] _dx, _dy;
        private readonly double[] _oldDx, _oldDy;
        /// <summary>
        /// Rebuilt on every Step from the current positions.
        /// </summary>
        private QuadNode _tree;

        /// <summary>Node x positions.</summary>
        public double[] X { get; }

        /// <summary>Node y positions.</summary>
        public double[] Y { get; }

        /// <summary>Pinned nodes are not moved.</summary>
        public bool[] Pinned { get; }

        /// <summary>"Dissuade hubs": attraction is scaled by the mean mass and divided by the source node's mass.</summary>
        public bool DissuadeHubs { get; set; }

        /// <summary>Node-node springs in addition to the edges passed to <see cref="ForceAtlas2Layout(int, IReadOnlyList{ValueTuple{int, int, double}}, int[], int, int[])"/>. Null when unused.</summary>
        public IReadOnlyList<(int A, int B)> Springs { get; set; }

        /// <summary>Iterations executed so far.</summary>
        public int Iterations { get; private set; }

        /// <summary>Configurable force parameters (FA2 defaults).</summary>
        public double ScalingRatio { get; set; } = 2.0;
        /// <summary>
        /// The pull toward the origin has magnitude Gravity times mass at any distance.
        /// </summary>
        public double Gravity { get; set; } = 1.0;
        /// <summary>
        /// When true, attraction grows with log(1 + distance). When false, it grows linearly with
        /// distance.
        /// </summary>
        public bool LinLog { get; set; } = true;

        /// <summary>Strength of the extra <see cref="Springs"/>.</summary>
        public double SpringStrength { get; set; } = 0.02;

        /// <summary>
        /// Scales the target speed in Move. Larger values tolerate more oscillation.
        /// </summary>
        public double JitterTolerance { get; set; } = 1.0;
        /// <summary>
        /// Compared squared against (cell size / distance)². Larger values approximate more cells
        /// and run faster.
        /// </summary>
        public double Theta { get; set; } = 1.2;

        /// <summary>Pull (times gravity times mass) toward each node's side. 0 = off.</summary>
        public double SidePull { get; set; } = 0.8;

        /// <summary>Last iteration's mean movement of the moving nodes divided by the layout's extent, which drives convergence.</summary>
        public double LastRelativeMovement { get; private set; } = double.PositiveInfinity;
        /// <summary>
        /// At least 50 iterations are required, which guards against the infinite start value and
        /// early quiet steps. 0.0005 means the mean move is below 0.05% of the extent.
        /// </summary>
        public bool Converged => Iterations >= 50 && LastRelativeMovement < 0.0005;

        /// <summary>Speed state for the controller.</summary>
        private double _speed = 1, _speedEfficiency = 1;

        /// <summary>ATTGROWTH compensation: totalMass / nodeCount.</summary>
        private double _outboundAttCompensation = 1;

        /// <param name="nodeCount">Total nodes, including any anchor.</param>
        /// <param name="edges">Weighted edges (already inverse-weighted by the caller); mass = degree + 1.</param>
        /// <param name="groupOf">Per-node seed-cluster id for the spiral seeding; null = random seeding.</param>
        /// <param name="seed">RNG seed - the layout is fully reproducible.</param>
        /// <param name="sideOf">Per-node ±1 pull for the sideOf spokes; null = no pull.</param>
        public ForceAtlas2Layout(int nodeCount, IReadOnlyList<(int A, int B, double Weight)> edges,
                                 int[] groupOf = null, int seed = 1, int[] sideOf = null)
        {
            // Edge endpoints must lie in [0, nodeCount), or the mass loop below throws.
            _n       = nodeCount;
            X        = new double[_n];
            Y        = new double[_n];
            Pinned   = new bool[_n];
            _mass   = new double[_n];
            _dx     = new double[_n];
            _dy     = new double[_n];
            _oldDx  = new double[_n];
            _oldDy  = new double[_n];

            _edgeA      = new int[edges.Count];
            _edgeB      = new int[edges.Count];
            _edgeWeight = new double[edges.Count];
            for (int i = 0; i < edges.Count; i++)
            {
                _edgeA[i]      = edges[i].A;
                _edgeB[i]      = edges[i].B;
                _edgeWeight[i] = edges[i].Weight;
            }

            // Mass starts at 1, so isolated nodes still repel and feel gravity. A node with 3
            // edges gets mass 4. A duplicate edge counts twice, and a self-loop adds 2.
            for (int i = 0; i < _n; i++) _mass[i] = 1;
            for (int i = 0; i < _edgeA.Length; i++) { _mass[_edgeA[i]]++; _mass[_edgeB[i]]++; }

            // With no nodes the compensation stays 1, which avoids a division by zero.
            if (_n > 0)
            {
                double total = 0;
                for (int i = 0; i < _n; i++) total += _mass[i];
                // Mean mass. Example: 4 nodes and 3 edges give total 4 + 6 = 10, so the
                // compensation is 2.5.
                _outboundAttCompensation = total / _n;
            }
            if (sideOf != null)
            {
                _side = new int[_n];
                // Sign maps any value to -1, 0 or +1. Nodes past the end of sideOf keep 0, which
                // means no pull.
                for (int i = 0; i < _n && i < sideOf.Length; i++)
                    _side[i] = Math.Sign(sideOf[i]);
            }
            // Must run after _side is set, because Seed shifts nodes by their side.
            Seed(groupOf, seed);
        }

        /// <summary>
        /// Seeding: each group lands in a spiral ring around the centre so connected clusters
        /// start apart, nodes jitter within their cluster, and clusterless nodes are scattered
        /// over the whole area.
        /// </summary>
        private void Seed(int[] groupOf, int seed)
        {
            var rnd = new Random(seed);
            // Example: 100 nodes give spread 100, so clusterless nodes land in [-100, 100]².
            // Max(1, n) keeps spread at 10 when there are no nodes.
            double spread = Math.Sqrt(Math.Max(1, _n)) * 10;
            var firstOf = new Dictionary<int, (double X, double Y)>();
            for (int i = 0; i < _n; i++)
            {
                // A negative id, or a node past the end of groupOf, is seeded at random.
                int g = groupOf != null && i < groupOf.Length ? groupOf[i] : -1;
                if (g < 0)
                {
                    X[i] = (rnd.NextDouble() - 0.5) * spread * 2;
                    Y[i] = (rnd.NextDouble() - 0.5) * spread * 2;
                    continue;
                }
                if (!firstOf.TryGetValue(g, out var centre))
                {
                    // The ring radius grows with the square root of the group's ordinal. With the
                    // golden-angle step, group centres fill the disc evenly instead of lining up.
                    double r = spread * 0.25 * Math.Sqrt(firstOf.Count + 1);
                    // Ordinals follow first appearance in node order, so reordering nodes changes
                    // the seed layout even with the same seed.
                    double angle = firstOf.Count * 2.3999632297286535; // golden angle
                    centre = (r * Math.Cos(angle), r * Math.Sin(angle));
                    firstOf[g] = centre;
                }
                // Members jitter by up to ±10% of spread around their group centre.
                X[i] = centre.X + (rnd.NextDouble() - 0.5) * spread * 0.2;
                Y[i] = centre.Y + (rnd.NextDouble() - 0.5) * spread * 0.2;
            }
            // A side of +1 moves a node right by a full spread, -1 moves it left, and 0 leaves it
            // in place.
            if (_side != null)
            {
                // Shift each node along x toward its side from iteration 0.
                for (int i = 0; i < _n; i++) X[i] += _side[i] * spread;
            }
        }

        /// <summary>Run one FA2 iteration (repulsion, gravity, attraction, springs, adaptive 2nd-order movement).</summary>
        public void Step()
        {
            // An empty layout is a no-op, and Iterations does not advance.
            if (_n == 0) return;

            // The previous forces must be saved before clearing, because Move measures swinging as
            // the change between steps.
            for (int i = 0; i < _n; i++)
            {
                _oldDx[i] = _dx[i];
                _oldDy[i] = _dy[i];
                _dx[i] = 0;
                _dy[i] = 0;
            }

            // The forces only add into _dx/_dy, so their order is free, but Move must come last.
            // Pinned nodes still receive forces; only Move skips them.
            ApplyRepulsion();
            ApplyGravity();
            ApplyAttraction();
            ApplySprings();
            Move();
            Iterations++;
        }

        private void ApplyRepulsion()
        {
            _tree = QuadNode.Build(X, Y, _mass, _n);
            // Squared theta is compared against the squared size ratio, which avoids a square root
            // per cell.
            double theta2 = Theta * Theta;
            for (int i = 0; i < _n; i++)
                _tree.Repel(i, X, Y, _mass, _dx, _dy, ScalingRatio, theta2);
        }

        private void ApplyGravity()
        {
            for (int i = 0; i < _n; i++)
            {
                double d = Math.Sqrt(X[i] * X[i] + Y[i] * Y[i]);
                // A node exactly at the origin gets no gravity, which avoids 0/0.
                if (d <= 0) continue;
                // Pull toward the layout centre.
                double factor = Gravity * _mass[i] / d;
                _dx[i] -= X[i] * factor;
                _dy[i] -= Y[i] * factor;
            }
            // A constant horizontal push of SidePull × Gravity × mass.
            if (_side == null || SidePull <= 0) return;
            for (int i = 0; i < _n; i++)
                _dx[i] += _side[i] * SidePull * Gravity * _mass[i];
        }

        private void ApplySprings()
        {
            if (Springs == null || SpringStrength <= 0) return;
            // Linear springs between node pairs, split between both ends by mass.
            foreach ((int i, int j) in Springs)
            {
                // Out-of-range and self springs are skipped silently.
                if (i < 0 || j < 0 || i >= _n || j >= _n || i == j) continue;
                double dx = X[i] - X[j], dy = Y[i] - Y[j];
                // i receives k·mi·mj/(mi+mj) and j receives the same, so the pair's forces are
                // equal and opposite. Example: masses 1 and 3 give tInv 0.75, and each side gets
                // 0.75k.
                double tInv = (double)_mass[j] / ((double)_mass[i] + _mass[j]);
                _dx[i] -= dx * SpringStrength * _mass[i] * tInv;
                _dy[i] -= dy * SpringStrength * _mass[i] * tInv;
                _dx[j] += dx * SpringStrength * _mass[j] * (1 - tInv);
                _dy[j] += dy * SpringStrength * _mass[j] * (1 - tInv);
            }
        }

        private void ApplyAttraction()
        {
            // Compensation applies only with DissuadeHubs.
            double compensation = DissuadeHubs ? _outboundAttCompensation : 1;
            for (int e = 0; e < _edgeA.Length; e++)
            {
                int a = _edgeA[e], b = _edgeB[e];
                double dx = X[a] - X[b], dy = Y[a] - Y[b];
                double factor;
                if (LinLog)
                {
                    double dist = Math.Sqrt(dx * dx + dy * dy);
                    // Coincident endpoints are skipped, which avoids 0/0.
                    if (dist <= 0) continue;
                    // Force magnitude is weight × ln(1 + dist). Example: weight 1 at dist 9 gives
                    // ln 10 ≈ 2.30, against 9 in linear mode.
                    factor = -compensation * _edgeWeight[e] * Math.Log(1 + dist) / dist;
                }
                else
                {
                    factor = -compensation * _edgeWeight[e];
                }
                // Only the source's mass divides, and b gets the same amount, so the forces stay
                // equal and opposite.
                if (DissuadeHubs) factor /= _mass[a];
                _dx[a] += dx * factor;
                _dy[a] += dy * factor;
                _dx[b] -= dx * factor;
                _dy[b] -= dy * factor;
            }
        }

        /// <summary>FA2's second-order movement with its adaptive speed, plus per-node oscillation damping.</summary>
        private void Move()
        {
            double totalSwinging = 0, totalTension = 0;
            for (int i = 0; i < _n; i++)
            {
                if (Pinned[i]) continue;
                // Swinging is the change in force since last step; tension is their mean.
                double sx = _oldDx[i] - _dx[i], sy = _oldDy[i] - _dy[i];
                double tx = _oldDx[i] + _dx[i], ty = _oldDy[i] + _dy[i];
                totalSwinging += _mass[i] * Math.Sqrt(sx * sx + sy * sy);
                totalTension  += _mass[i] * 0.5 * Math.Sqrt(tx * tx + ty * ty);
            }

            // Example: n = 100 gives 0.5, minTolerance ≈ 0.707, and a target speed clamped to
            // [0.707, 10] × JitterTolerance.
            double estimatedOptimalTolerance = 0.05 * Math.Sqrt(_n);
            double minTolerance = Math.Sqrt(estimatedOptimalTolerance);
            double targetSpeed = JitterTolerance * Math.Max(minTolerance, Math.Min(
                10, estimatedOptimalTolerance * totalTension / ((double)_n * _n)));

            // When the layout is swinging much more than it is progressing,
            // damp the SPEED too (speedEfficiency *= 0.5).
            if (totalTension > 0 && totalSwinging / totalTension > 2)
            {
                // Halving stops once efficiency is at or below 0.05, so it never falls far below
                // 0.025.
                if (_speedEfficiency > 0.05) _speedEfficiency *= 0.5;
                targetSpeed = Math.Max(targetSpeed, JitterTolerance);
            }

            // With no swinging, for example when all nodes are pinned, the speed is kept as it is.
            double tentative = totalSwinging > 0 ? targetSpeed * _speedEfficiency * totalTension / totalSwinging : _speed;
            if (totalSwinging > targetSpeed * totalTension)
            {
                if (_speedEfficiency > 0.05) _speedEfficiency *= 0.7;
            }
            else if (_speed < 1000)
            {
                // Growth continues only while speed stays under 1000.
                _speedEfficiency *= 1.3;
            }
            // Speed can rise at most 50% per step but fall any amount. Example: speed 2 and
            // tentative 10 give 3.
            _speed += Math.Min(tentative - _speed, 0.5 * _speed);

            double totalMovement = 0;
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            int movingCount = 0;
            for (int i = 0; i < _n; i++)
            {
                if (!Pinned[i])
                {
                    double sx = _oldDx[i] - _dx[i], sy = _oldDy[i] - _dy[i];
                    double swinging = _mass[i] * Math.Sqrt(sx * sx + sy * sy);
                    // Nodes swinging more move less. With swinging 0 a node moves at full speed.
                    double factor = _speed / (1 + Math.Sqrt(_speed * swinging));
                    double moveX = _dx[i] * factor, moveY = _dy[i] * factor;
                    X[i] += moveX;
                    Y[i] += moveY;
                    totalMovement += Math.Sqrt(moveX * moveX + moveY * moveY);
                    movingCount++;
                }
                // Movement is measured relative to the whole layout's extent, pinned nodes included.
                if (X[i] < minX) minX = X[i];
                if (X[i] > maxX) maxX = X[i];
                if (Y[i] < minY) minY = Y[i];
                if (Y[i] > maxY) maxY = Y[i];
            }

            double diameter = Math.Max(maxX - minX, maxY - minY);
            // When all nodes are pinned or coincident the result is 0, which counts as converged
            // once 50 iterations have run.
            LastRelativeMovement = movingCount == 0 || diameter <= 0 ? 0 : totalMovement / movingCount / diameter;
        }

        /// <summary>
        /// Barnes-Hut quadtree over the node positions: Repel approximates each far cluster as
        /// one body of its total mass at its centre of mass, recursing into the children when the
        /// s/d test fails. s/d < theta gives O(n log n) per iteration instead of O(n²).
        /// </summary>
        private sealed class QuadNode
        {
            /// <summary>
            /// Each level halves the cell, so depth 24 cells are 2^-24 of the root.
            /// </summary>
            private const int MaxDepth = 24;

            private double _cx, _cy, _half;
            private double _mass, _mx, _my;
            private QuadNode[] _children;      // null for a leaf; NW, NE, SW, SE otherwise
            /// <summary>
            /// -2 marks an aggregate of bodies too close to split; Repel cannot exclude such a node
            /// by index.
            /// </summary>
            private int _body = -1;            // body index for a single-body leaf; -1 empty; -2 overflow node

            public static QuadNode Build(double[] x, double[] y, double[] mass, int n)
            {
                double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
                for (int i = 0; i < n; i++)
                {
                    if (x[i] < minX) minX = x[i];
                    if (x[i] > maxX) maxX = x[i];
                    if (y[i] < minY) minY = y[i];
                    if (y[i] > maxY) maxY = y[i];
                }
                var root = new QuadNode
                {
                    _cx = (minX + maxX) / 2,
                    _cy = (minY + maxY) / 2,
                    // Slightly outset so border points stay strictly inside their quadrant.
                    _half = Math.Max(Math.Max(maxX - minX, maxY - minY) / 2, 1e-6) * 1.0001
                };
                for (int i = 0; i < n; i++) root.Insert(i, x, y, mass, 0);
                return root;
            }

            private void Insert(int i, double[] x, double[] y, double[] mass, int depth)
            {
                // Zero mass marks an empty leaf. Layout masses are at least 1, so an occupied node
                // never looks empty.
                if (_mass == 0 && _children == null)
                {
                    _body = i;
                    _mass = mass[i];
                    _mx = x[i];
                    _my = y[i];
                    return;
                }
                if (_children == null && depth >= MaxDepth)
                {
                    // Effectively coincident bodies (degenerate layouts): pile them into one
                    // node as an aggregate.
                    AddMass(i, x, y, mass);
                    _body = -2;
                    return;
                }
                if (_children == null)
                {
                    _children = new QuadNode[4];
                    // The demoted body's mass is already in this node's totals, so only the new
                    // body goes through AddMass.
                    if (_body >= 0)
                    {
                        // Demote the leaf body to its child quadrant.
                        int b = _body;
                        _body = -1;
                        ChildFor(x[b], y[b]).Insert(b, x, y, mass, depth + 1);
                    }
                }
                AddMass(i, x, y, mass);
                ChildFor(x[i], y[i]).Insert(i, x, y, mass, depth + 1);
            }

            private void AddMass(int i, double[] x, double[] y, double[] mass)
            {
                double total = _mass + mass[i];
                _mx = (_mx * _mass + x[i] * mass[i]) / total;
                _my = (_my * _mass + y[i] * mass[i]) / total;
                _mass = total;
            }

            private QuadNode ChildFor(double px, double py)
            {
                // Bit 0 is x ≥ centre and bit 1 is y ≥ centre. Points exactly on a centre line go
                // to the higher quadrant.
                int q = (px >= _cx ? 1 : 0) + (py >= _cy ? 2 : 0);
                if (_children[q] == null)
                    _children[q] = new QuadNode
                    {
                        _cx = _cx + ((q & 1) == 1 ? _half / 2 : -_half / 2),
                        _cy = _cy + ((q & 2) == 2 ? _half / 2 : -_half / 2),
                        _half = _half / 2
                    };
                return _children[q];
            }

            /// <summary>Accumulate node i's repulsion from this subtree onto (dx[i], dy[i]).</summary>
            public void Repel(int i, double[] x, double[] y, double[] mass,
                              double[] dx, double[] dy, double coefficient, double theta2)
            {
                // Empty cells add nothing, and neither does the node's own leaf.
                if (_mass == 0 || _body == i) return;
                double ox = x[i] - _mx, oy = y[i] - _my;
                double d2 = ox * ox + oy * oy;
                double size = _half * 2;
                // Leaves are used directly. Internal cells are used when (size/d)² < theta². The
                // 1e-12 floor lets a coincident centre of mass recurse instead of dividing by
                // zero.
                if (_children == null || size * size / Math.Max(d2, 1e-12) < theta2)
                {
                    // Treat this cell as one body of its total mass at the centre of mass.
                    // An overflow node that contains this node's position includes its own
                    // mass - subtract it.
                    double cellMass = _mass;
                    if (_body == -2 && Contains(x[i], y[i]))
                        cellMass -= mass[i];
                    // Coincident bodies exert no repulsion on each other.
                    if (d2 <= 0 || cellMass <= 0) return;
                    // The magnitude is k·mi·mj/d. Example: masses 2 and 3, k = 2 and d = 4 give 3.
                    double factor = coefficient * mass[i] * cellMass / d2;
                    dx[i] += ox * factor;
                    dy[i] += oy * factor;
                    return;
                }
                foreach (var child in _children)
                    child?.Repel(i, x, y, mass, dx, dy, coefficient, theta2);
            }

            private bool Contains(double px, double py)
                => px >= _cx - _half && px <= _cx + _half && py >= _cy - _half && py <= _cy + _half;
        }
    }
}
