/*
 * Partitions the homes hanging off a pole network into clusters of at most Params.MaxCluster
 * homes. The constructor builds one Node per pole from home runs and cable runs, computes
 * all-pairs shortest cable distances with first-hop tables, drops poles that lie on no shortest
 * path between home-bearing poles, then rebuilds both. process is a stage machine: it walks lines
 * from leaves, absorbs forks, picks up islands, regroups undersized clusters once, and then makes
 * one relaxation move per call until no move gains. Every later step reads the shared regPolesDist
 * and regPolesDict tables, so they must match the current regionPoles list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GartaRex
{
	/// <summary>
	/// Holds the region's graph and its mutable clustering state. Node.Assigned,
	/// Node.assignedCluster and Home.cluster are written by every stage, so the methods rely on the
	/// call order that process drives.
	/// </summary>
	public class Region
	{
		/// <summary>
		/// One Node per remaining pole. buildNodes replaces the whole list, so Node references
		/// taken before the constructor's second buildNodes call are stale.
		/// </summary>
		public List<Node> regionNodes;
		private List<Pole> regionPoles;
		private List<Home> regionHomes;
		private List<HomeRun> regionHomeRuns;
		private List<CableRun> regionCableRuns;
		/// <summary>
		/// All-pairs shortest cable length between poles, indexed through regPolesDict; unreachable
		/// pairs stay at Params.INFINITY.
		/// </summary>
		private float[,] regPolesDist = null;
		/// <summary>
		/// regPolesNext[j,k] is the first pole after pole j on a shortest path to pole k, or null
		/// when k is unreachable. regGetPath follows it hop by hop.
		/// </summary>
		private Pole[,] regPolesNext = null;
		/// <summary>
		/// Maps each pole to its row and column in both matrices; it is only valid for the
		/// regionPoles list it was built from.
		/// </summary>
		private Dictionary<Pole, int> regPolesDict = null;
		/// <summary>
		/// Maps each pole to its Node in the current regionNodes, so paths of poles can be turned
		/// back into nodes.
		/// </summary>
		private Dictionary<Pole, Node> poleNode = null;
		private List<Cluster> regionClusters = null;
		/// <summary>
		/// Nodes with exactly one cable run; stage 0 consumes them and empties the list.
		/// </summary>
		private List<Node> leaves = null;
		/// <summary>
		/// Current stage of process, kept between calls; see the stage table below.
		/// </summary>
		private int stage;
		/// <summary>
		/// Set once relaxation finds no positive move; after that, process returns the clusters
		/// unchanged.
		/// </summary>
		public bool processed = false;
		/// <summary>
		/// Graphics given to the constructor, used by the parameterless regionRedraw.
		/// </summary>
		[NonSerialized]
		private Graphics regGraph;

		// 0 - leaves processing
		// 1 - fork1 nodes
		// 2 - fork2 nodes and islands
		// 3 - optimization
		// 4 - relaxation

		/// <summary>
		/// An empty region, before any clustering: nothing to process or draw.
		/// </summary>
		public Region()
		{
			regionHomes = new List<Home>();
		}

		public Region(Graphics graph, List<Pole> poles, List<Home> homes, List<CableRun> cableRuns, List<HomeRun> homeRuns)
		{
			regGraph = graph;
			regionPoles = poles;
			regionHomes = homes;
			regionCableRuns = cableRuns;
			regionHomeRuns = homeRuns;

			// Nodes are built first because cleanUnusedPoles reads their home counts, and
			// distances next because it follows shortest paths.
			buildNodes();
			regEvalPolesDist();
			cleanUnusedPoles();
			// Removing poles shifts the indexes, so the matrices are recomputed and the nodes
			// rebuilt to drop adjacency over removed cable runs.
			regEvalPolesDist();
			buildNodes();

			leaves = new List<Node>();

			regionNodes.ForEach(x => { if (x.numNodes == 1) leaves.Add(x); });

			regionClusters = new List<Cluster>();

			stage = 0; // leaves node processing
			processed = false;
		}

		/// <summary>
		/// Each call resumes from the stored stage. The first call grows all clusters and optimizes
		/// them; every later call at stage 4 performs one more relaxation move until the moves stop
		/// gaining.
		/// </summary>
		public List<Cluster> process()
		{
			while (stage < 3)
			{
				switch (stage)
				{
					case 0:
						processLeaves(leaves);

						// processLeaves always empties the list, so stage 0 always advances after
						// one pass.
						if (leaves.Count == 0)
							stage++;
						break;

					case 1:
						// Repeated while it still clusters homes.
						if (processFork1Nodes() == 0)
							stage++;
						break;

					case 2:
						// processFork2Node handles one node per call and returns 0 only when no
						// candidate remains. After a handled node the machine drops to stage 0,
						// which passes straight on to stage 1 because leaves is empty, so forks
						// unlocked by the new assignments get absorbed.
						if (processFork2Node() == 0 && leaves.Count == 0)
						{
							// Newly clustered islands can unlock more forks, so the machine goes
							// back to stage 1.
							if (processIslands() > 0)
							{
								stage = 1;
							}
							else
								stage++;
						}
						else
							stage = 0;
						break;

					default:
						break;
				}
			} // while (stage < 3)

			// Optimization runs once, on the call that finishes growing.
			if (stage == 3)
			{
				optimizeClusters();
				stage++;
			}

			// A zero return from relaxClusters, meaning a best gain below 1 after the int cast,
			// ends relaxation and marks the region processed.
			if (stage == 4)
			{
				// Clearing Selected lets this pass's central nodes and moved nodes stand out when
				// drawn.
				regionNodes.ForEach(x => x.Selected = false);

				if (relaxClusters() == 0)
				{
					stage++;
					processed = true;
				}
			}

			return regionClusters;
		}  // process

		/// <summary>
		/// Small means fewer than Params.MaxCluster / 2 homes, using integer division; a cap of 25
		/// gives fewer than 12. Each small cluster either merges with its smallest neighbour when
		/// their total fits the cap, or is dissolved with its neighbours and regrouped by
		/// processEnclave. k bounds the loop to one more pass than the starting number of small
		/// clusters.
		/// </summary>
		public void optimizeClusters()
		{
			List<Cluster> passedClusters = new List<Cluster>();

			Cluster clSmall = regionClusters.Find(x => x.Nhomes < Params.MaxCluster / 2);
			int k = regionClusters.FindAll(x => x.Nhomes < Params.MaxCluster / 2).Count();

			while (clSmall != null && k-- >= 0)
			{
				// clSmall goes into passedClusters before any merge. mergeClusters keeps clSmall
				// as the receiving cluster, so it is not reselected even if it stays small.
				List<Cluster> neibClusters = clusterNeighbours(clSmall);
				passedClusters.Add(clSmall);

				// A cluster with no neighbouring cluster within reach is left as it is.
				if (neibClusters.Count == 0)
				{
					clSmall = regionClusters.Find(x => x.Nhomes < Params.MaxCluster / 2 && !passedClusters.Contains(x));
				}
				else
				{
					neibClusters = neibClusters.OrderBy(x => x.Nhomes).ToList();

					if (clSmall.Nhomes + neibClusters[0].Nhomes <= Params.MaxCluster)
					{
						mergeClusters(clSmall, neibClusters[0]);
						clSmall = regionClusters.Find(x => x.Nhomes < Params.MaxCluster / 2 && !passedClusters.Contains(x));
					}
					else
					{
						// With a single neighbour, that neighbour's own neighbours are added so
						// the regrouping has more homes to spread; Distinct then drops the
						// duplicates, clSmall among them.
						if (neibClusters.Count == 1) // singly connected cluster
							neibClusters.AddRange(clusterNeighbours(neibClusters[0]));

						neibClusters.Add(clSmall);
						neibClusters = neibClusters.Distinct().ToList();
						processEnclave(neibClusters);
						clSmall = regionClusters.Find(x => x.Nhomes < Params.MaxCluster / 2 && !passedClusters.Contains(x));
					}
				}
			}
		} // optimizeClusters

		/// <summary>
		/// Scores every neighbouring cluster pair for two kinds of move: moving one home from c1 to
		/// c2, or swapping one home each way. A node's gain is how much closer it lies to the other
		/// cluster's central node than to its own. The best positive move is applied. The return
		/// value is the best score, truncated.
		/// </summary>
		public int relaxClusters()
		{
			Cluster C1 = null, C2 = null;
			Cluster E1 = null, E2 = null;
			double sL = -Params.INFINITY;
			double sO = -Params.INFINITY;

			Node Nodel = null;
			Node Ntr = null;
			Node N1 = null;
			Node N2 = null;

			bool OneMoreTime = true;

			int count = 1;

			Dictionary<Cluster, List<Cluster>> neibClusters = new Dictionary<Cluster, List<Cluster>>();
			Dictionary<Cluster, Node> centralNodes = new Dictionary<Cluster, Node>();

			// Filled before the lambda reads it; the loop overwrites entries in place, and the
			// lambda sees the new centres because it captures the dictionary itself.
			regionClusters.ForEach(x => centralNodes[x] = centralNode(x));
			// Shortest cable distance from a node's pole to the cluster's current central pole.
			Func<Node, Cluster, double> meanNodesDist = (n, cl) => regPolesDist[regPolesDict[n.BasePole], regPolesDict[centralNodes[cl].BasePole]];

			do
			{
				sL = -Params.INFINITY;
				sO = -Params.INFINITY;

				// calculate central nodes
				regionClusters.ForEach(x => { centralNodes[x] = centralNode(x); centralNodes[x].Selected = true; });

				foreach (Cluster c1 in regionClusters)
				{
					neibClusters[c1] = clusterNeighbours(c1);

					foreach (Cluster c2 in neibClusters[c1])
					{
						double maxLoss = -Params.INFINITY;

						// Transfer candidates. loss is how much closer the node is to c2's centre
						// than to c1's: 80 from its own centre and 50 from c2's gives 30. Only
						// nodes still holding a home of c1 count, and nodes more than 300 from
						// c2's centre are skipped.
						foreach (Node n in c1.nodeList)
						{
							if (n.Homes.FindAll(x => x.cluster == c1).Count() == 0) continue;

							var d_cCen1 = meanNodesDist(n, c1);
							var d_cCen2 = meanNodesDist(n, c2);

							if (d_cCen2 > 300)
								continue;

							var loss = d_cCen1 - d_cCen2;

							// A transfer is only considered from a cluster above half the cap into
							// one below the cap.
							if (c1.Nhomes > Params.MaxCluster / 2 && c2.Nhomes < Params.MaxCluster)
							{
								int dN = c1.Nhomes - c2.Nhomes;

								if (Math.Abs(loss) < 3)
									loss = -1;

								if (maxLoss < loss)
								{
									maxLoss = loss;
									Nodel = n;
								}
							}
						}

						// Keeps the best single transfer over all cluster pairs.
						if (maxLoss > sL && c1.Nhomes > Params.MaxCluster / 2 && c2.Nhomes < Params.MaxCluster)
						{
							sL = maxLoss;
							C1 = c1;
							C2 = c2;
							Ntr = Nodel;
						}

						// now exchange homes

						if (c1.Nhomes <= Params.MaxCluster / 2 || c2.Nhomes >= Params.MaxCluster)
							foreach (Node n in c2.nodeList)
							{
								// Runs only when no transfer is allowed for this pair. Each c2
								// node is scored by how much closer it lies to c1's centre, added
								// to maxLoss from the scan above, as a candidate exchange.
								if (n.Homes.FindAll(x => x.cluster == c2).Count() == 0) continue;

								var d_cCen1 = meanNodesDist(n, c2);
								var d_cCen2 = meanNodesDist(n, c1);

								if (d_cCen2 > 300)
									continue;

								var meanLoss = maxLoss + (d_cCen1 - d_cCen2);

								if (meanLoss > sO)
								{
									sO = meanLoss;
									E1 = c1;
									E2 = c2;
									N1 = Nodel;
									N2 = n;
								}
							} // neighbour homes for clusters exchange

						// now exchange homes

						foreach (Node n in c1.nodeList)
						{
							// Pairwise exchange score: the two nodes' gains plus the drop in the
							// larger of their distances, which favours a swap that shortens the
							// worse of the two.
							if (n.Homes.FindAll(x => x.cluster == c1).Count() == 0) continue;

							var d_cCen1 = meanNodesDist(n, c1);
							var d_cCen2 = meanNodesDist(n, c2);

							foreach (Node n2 in c2.nodeList)
							{
								if (n2.Homes.FindAll(x => x.cluster == c2).Count() == 0) continue;

								var d_cCen1b = meanNodesDist(n2, c2);
								var d_cCen2b = meanNodesDist(n2, c1);
								var d1 = Math.Max(d_cCen1, d_cCen1b);
								var d2 = Math.Max(d_cCen2, d_cCen2b);
								var d3 = d_cCen1 - d_cCen2 + (d_cCen1b - d_cCen2b) + (d1 - d2);

								double meanLoss = d3;

								if (meanLoss > sO)
								{
									sO = meanLoss;
									E1 = c1;
									E2 = c2;
									N1 = n;
									N2 = n2;
								}
							}
						}          // nodes for exchange
					}             // neibClusters
				}                // regionClusters

				// Only the better of the best transfer and the best exchange is applied, and only
				// when its gain is positive. The Selected flags mark what moved for drawing.
				if (sL > sO)
				{
					if (sL > 0)
					{
						transferHome(Ntr, C1, C2);

						Ntr.Selected = true;
					}
				}
				else if (sO > 0)
				{
					exchangeHomes(N1, E1, N2, E2);
					N1.Selected = true;
					N2.Selected = true;
				}

				// count starts at 1, so each call makes at most one move; process keeps calling
				// while the result is positive.
				OneMoreTime = (--count > 0) && ((sL > 0) || (sO > 0));
			}
			while (OneMoreTime);

			// The cast truncates, so a best gain of 0.7 returns 0 and process treats the
			// clustering as settled.
			return (int)Math.Max(sL, sO);
		} // relaxClusters()

		/// <summary>
		/// Rebuilds each cluster's nodeList as the union of shortest paths from its central node to
		/// every node still holding one of its homes. The cluster then covers the connecting poles
		/// and sheds nodes it no longer serves. Clusters are handled in order, so a pole on the
		/// paths of two clusters ends with the later cluster as its assignedCluster.
		/// </summary>
		public void tidyClusters()
		{
			foreach (Cluster cl in regionClusters)
			{
				cl.nodeList.ForEach(x => x.assignedCluster = null);

				List<Node> clNodes = cl.nodeList.FindAll(x => x.Homes.FindAll(y => y.cluster == cl).Count() > 0);
				List<Pole> nodesPath = new List<Pole>();

				Node cN = centralNode(cl);

				foreach (Node cln in clNodes)
				{
					List<Pole> path = regGetPath(cN.BasePole, cln.BasePole);
					nodesPath.AddRange(path);
				}
				// Paths from the centre overlap near it; Distinct keeps each pole once.
				nodesPath = nodesPath.Distinct().ToList();

				cl.nodeList = new List<Node>();

				nodesPath.ForEach(x =>
				{
					Node node2 = poleNode[x];

					cl.nodeList.Add(node2);
					node2.assignedCluster = cl;
				});
			}
		} // tidyClusters()

		/// <summary>
		/// Picks, among the poles of the cluster's nodes, the one with the least total shortest
		/// cable distance to the home-run poles of its homes. If pole A is 10 and 30 from two
		/// homes' poles and pole B is 20 and 15, then B (35) wins over A (40). Ties keep the
		/// earlier node, and a cluster with no nodes gives null. Every home must have a HomeRun,
		/// because a missing one leaves a null entry that is dereferenced.
		/// </summary>
		public Node centralNode(Cluster cluster)
		{
			List<Home> cHomes = new List<Home>(cluster.homeList);
			Dictionary<Home, HomeRun> homeRun = new Dictionary<Home, HomeRun>();
			foreach (Home h in cHomes) homeRun[h] = regionHomeRuns.Find(x => x.Home == h);

			List<Pole> poleL = new List<Pole>();
			cluster.nodeList.ForEach(x => poleL.Add(x.BasePole));

			float dist = Params.INFINITY;
			Pole newCenter = null;

			foreach (Pole basePole in poleL)
			{
				float distToHomes = 0;
				foreach (Home h in cHomes)
					distToHomes += regPolesDist[regPolesDict[basePole], regPolesDict[homeRun[h].Pole]];

				if (dist > distToHomes)
				{
					dist = distToHomes;
					newCenter = basePole;
				}
			}

			return newCenter == null ? null : poleNode[newCenter];
		} // centralNode()

		/// <summary>
		/// Moves exactly one home from txCluster to rxCluster: among trNode's homes still in
		/// txCluster, the one nearest rxCluster's centre of mass. trNode is added to rxCluster's
		/// nodes before the scan.
		/// </summary>
		private void transferHome(Node trNode, Cluster txCluster, Cluster rxCluster)
		{
			var txLoss = new List<Home>(trNode.Homes).ToList();
			PointF clCM = rxCluster.CentreMass();

			txLoss = txLoss.OrderBy(x => MathX.Distance(x.Coords, clCM)).ToList();

			rxCluster.nodeList.Add(trNode);

			foreach (Home h in txLoss)
			{
				if (h.cluster != txCluster)
					continue;

				h.cluster = rxCluster;
				h.Selected = true;

				rxCluster.homeList.Add(h);
				txCluster.homeList.Remove(h);
				rxCluster.Nhomes++;
				txCluster.Nhomes--;

				break;
			}
			if (trNode.Homes.Select(h => h.cluster == txCluster).Count() == 0)
				txCluster.nodeList.Remove(trNode);
		} // transferHome()

		/// <summary>
		/// A swap is two opposite single-home transfers, so both clusters keep their home counts.
		/// </summary>
		private void exchangeHomes(Node txNode, Cluster txCluster, Node rxNode, Cluster rxCluster)
		{
			transferHome(txNode, txCluster, rxCluster);
			transferHome(rxNode, rxCluster, txCluster);
		} // exchangeHomes()

		/// <summary>
		/// Breadth-first search outward from the cluster's nodes. It enters nodes that belong to no
		/// other cluster and lie within 120 (shortest cable length) of the cluster's nearest
		/// home-bearing node. Every other cluster met at the edge counts as a neighbour, but its
		/// nodes are not entered, so the search never crosses a cluster. Each neighbour is listed
		/// once.
		/// </summary>
		public List<Cluster> clusterNeighbours(Cluster cl)
		{
			Dictionary<Node, bool> assignedToEnclave = new Dictionary<Node, bool>();
			Func<Node, bool> nodeIsAssignedTo = n => assignedToEnclave.ContainsKey(n) && assignedToEnclave[n];
			Func<Node, List<Home>> freeHomes = n => new List<Home>(n.Homes.FindAll(x => x.cluster == null));

			Queue<Node> nodeQueue = new Queue<Node>();
			List<Cluster> neibClusters = new List<Cluster>();

			foreach (Node n in cl.nodeList)
			{
				nodeQueue.Enqueue(n);
				assignedToEnclave[n] = true;
			}

			while (nodeQueue.Count > 0)
			{
				var n = nodeQueue.Dequeue();
				foreach (Node nn in n.Nodes)
				{
					if (nn.assignedCluster != null && nn.assignedCluster != cl)
						neibClusters.Add(nn.assignedCluster);
					else if (!nodeIsAssignedTo(nn) && distFromCluster(nn, cl.nodeList) < 120)
					{
						assignedToEnclave[nn] = true;
						nodeQueue.Enqueue(nn);
					}
				}
			}

			return neibClusters.Distinct().ToList();
		}

		/// <summary>
		/// Dissolves the given clusters and regroups their homes, together with those of nearby
		/// unclustered nodes, into the fewest clusters the cap allows.
		/// </summary>
		public void processEnclave(List<Cluster> neibClusters)
		{
			Dictionary<Node, bool> assignedToEnclave = new Dictionary<Node, bool>();
			Func<Node, bool> nodeIsAssignedTo = n => assignedToEnclave.ContainsKey(n) && assignedToEnclave[n];
			Func<Node, List<Home>> freeHomes = n => new List<Home>(n.Homes.FindAll(x => x.cluster == null));

			Queue<Node> nodeQueue = new Queue<Node>();
			List<Node> nodesList = new List<Node>();

			int HomesInClusters = 0;

			// All nodes and homes of the dissolved clusters are freed, and the clusters removed,
			// before regrowth begins.
			foreach (Cluster cl in neibClusters)
			{
				foreach (Node n in cl.nodeList)
					if (!nodeIsAssignedTo(n))
					{
						nodeQueue.Enqueue(n);
						assignedToEnclave[n] = true;
						n.assignedCluster = null;
						n.Assigned = false;
						nodesList.Add(n);
					}

				foreach (Home h in cl.homeList)
				{
					h.cluster = null;
					h.Selected = false;
				}
				HomesInClusters += cl.Nhomes;
				regionClusters.Remove(cl);
			}

			// Widens the enclave over unclustered neighbours within 120 of its nearest
			// home-bearing node and adds their home counts.
			while (nodeQueue.Count > 0)
			{
				var n = nodeQueue.Dequeue();
				foreach (Node nn in n.Nodes)
				{
					if (nn.assignedCluster == null && !nodeIsAssignedTo(nn) && distFromCluster(nn, nodesList) < 120)
					{
						nn.Assigned = false;

						assignedToEnclave[nn] = true;
						nodesList.Add(nn);
						HomesInClusters += nn.numHomes;
						nodeQueue.Enqueue(nn);
					}
				}
			}

			// Ceiling division: 50 homes with a cap of 24 give (50 + 23) / 24 = 3 clusters, and
			// min(50 / 3 + 1, 24) = 17.
			int nClusters = (HomesInClusters + Params.MaxCluster - 1) / Params.MaxCluster;
			int nMaxHomesPerCluster = Math.Min(HomesInClusters / nClusters + 1, Params.MaxCluster);

			// Seeds are the home-bearing nodes that findPrincipalNodes spreads farthest apart;
			// each seed starts one new cluster.
			List<Node> principalNodes = findPrincipalNodes(nodesList.FindAll(x => x.numHomes > 0), nClusters);

			List<Cluster> newClusters = new List<Cluster>();

			foreach (Node n in principalNodes)
			{
				n.Selected = true;

				Cluster newCluster = new Cluster();
				newCluster.addNode(n);

				newClusters.Add(newCluster);
				regionClusters.Add(newCluster);
			}

			// Round-robin growth. In each pass, every new cluster below the cap takes the nearest
			// node (by cable distance from its current central node) that still has a free home.
			// Passes repeat until no cluster grows, so sizes stay even instead of one cluster
			// filling first.
			bool OneMoreTime = true;
			while (OneMoreTime)
			{
				OneMoreTime = false;

				for (int k = 0; k < principalNodes.Count(); k++)
				{
					Cluster nCl = newClusters[k];
					if (nCl.Nhomes >= Params.MaxCluster)
						continue;

					Node cn = centralNode(nCl);
					Node n1 = findClosestNodeWithUnassignedHomes(cn, nodesList);

					if (n1 != null)
					{
						nCl.addNode(findClosestNodeWithUnassignedHomes(cn, nodesList));
						OneMoreTime = true;
					}
				}
			}
		} // processEnclave()

		/// <summary>
		/// Linear scan for the node in nodesList with the least shortest cable distance from node.
		/// It skips node itself and nodes whose homes are all clustered. Ties keep the earlier
		/// entry, and null means no node qualifies.
		/// </summary>
		public Node findClosestNodeWithUnassignedHomes(Node node, List<Node> nodesList)
		{
			Func<Node, bool> hasFreeHomes = n => n.Homes.FindAll(x => x.cluster == null).Count() > 0;

			Pole basePole = node.BasePole;
			Node retNode = null;
			float dist = Params.INFINITY;

			foreach (Node nde in nodesList)
			{
				if (nde == node || !hasFreeHomes(nde)) continue;

				Pole bp = nde.BasePole;
				float d = regPolesDist[regPolesDict[basePole], regPolesDict[bp]];

				if (d < dist)
				{
					retNode = nde;
					dist = d;
				}
			}

			return retNode;
		} // findClosestNodeWithUnassignedHomes()

		/// <summary>
		/// Returns every k-element combination of nodes taken from index jStart on. Each list holds
		/// its nodes in reverse index order, because the current node is appended after the
		/// recursion. For [a, b, c] with k = 2: j = 0 gives [b, a] and [c, a], j = 1 gives [c, b],
		/// and j = 2 gives nothing.
		/// </summary>
		public List<List<Node>> findGroupNodes(List<Node> nodes, int k, int jStart)
		{
			if (k == 1)
			{
				List<List<Node>> ls = new List<List<Node>>();
				for (int j = jStart; j < nodes.Count; j++)
					ls.Add(new List<Node> { nodes[j] });
				return ls;
			}
			else
			{
				List<List<Node>> ls = new List<List<Node>>();

				for (int j = jStart; j < nodes.Count; j++)
				{
					List<List<Node>> l1 = findGroupNodes(nodes, k - 1, j + 1);
					foreach (List<Node> l2 in l1)
					{
						l2.Add(nodes[j]);
						ls.Add(l2);
					}
				}
				return ls;
			}
		}

		/// <summary>
		/// Chooses nClusters nodes that minimise the sum of 1/d^4 over their pairwise cable
		/// distances, which heavily penalises any close pair and so spreads the seeds. All index
		/// combinations are enumerated in lexicographic order, costing C(h, nClusters) evaluations.
		/// With one cluster, the first node is taken without scoring.
		/// </summary>
		public List<Node> findPrincipalNodes(List<Node> nodes, int nClusters)
		{
			if (nClusters == 1)
				return new List<Node> { nodes[0] };

			int h = nodes.Count;
			float[,] d2N = new float[h, h];

			for (int j = 0; j < h; j++)
				for (int k = j + 1; k < h; k++)
				{
					float dist = regPolesDist[regPolesDict[nodes[j].BasePole], regPolesDict[nodes[k].BasePole]];
					// Only the upper triangle is computed and then mirrored. The diagonal stays 0
					// and is never read, because the indices in a combination are distinct.
					d2N[j, k] = 1 / (dist * dist * dist * dist);
					d2N[k, j] = d2N[j, k];
				}

			int[] ind = new int[nClusters];
			int[] bestIndices = new int[nClusters];

			Func<float> distGroup = () =>
			{
				float skSum = 0f;
				for (int ik = 0; ik < nClusters - 1; ik++)
					for (int k = ik + 1; k < nClusters; k++)
						skSum += d2N[ind[ik], ind[k]];
				return skSum;
			};

			int j1 = 0;
			float skMin = Params.INFINITY;

			ind[0] = 0;
			// Starts from the first combination 0, 1, ..., nClusters - 1.
			for (j1 = 1; j1 < nClusters; j1++)
				ind[j1] = ind[j1 - 1] + 1;

			while (ind[0] <= h - nClusters)
			{
				float sk = distGroup();

				// Strict less-than keeps the earliest combination on ties.
				if (sk < skMin)
				{
					skMin = sk;
					ind.CopyTo(bestIndices, 0);
				}

				// Advances like an odometer: bump the last index that still has room (index j1 may
				// reach h - nClusters + j1), then reset the later indices to consecutive values.
				// For h = 4 and nClusters = 2 the order is (0,1) (0,2) (0,3) (1,2) (1,3) (2,3).
				// After (2,3), index 0 becomes 3, which exceeds h - nClusters = 2 and ends the
				// outer loop.
				j1 = nClusters - 1;
				while (true)
				{
					ind[j1]++;
					if (ind[j1] <= h - nClusters + j1 || j1 == 0)
						break;
					j1--;
				}

				for (int j2 = j1 + 1; j2 < nClusters; j2++) ind[j2] = ind[j2 - 1] + 1;
			}

			return bestIndices.Select(x => nodes[x]).ToList();
		} // findPrincipalNodes()

		/// <summary>
		/// Computes the same spread score as the cost inside findPrincipalNodes, for an explicit
		/// list; lower means the nodes are farther apart. Distances of 2 and 4 contribute 1/16 and
		/// 1/256.
		/// </summary>
		public float distGroupNodes(List<Node> nodes)
		{
			Func<Node, Node, float> dist = (n1, n2) => regPolesDist[regPolesDict[n1.BasePole], regPolesDict[n2.BasePole]];
			float d = 0f;

			for (int j = 0; j < nodes.Count; j++)
				for (int k = j + 1; k < nodes.Count; k++)
				{
					float e = dist(nodes[j], nodes[k]);
					d += 1 / (e * e * e * e);// like G * M1 * M1 / r^r2
				}
			return d;
		} // distGroupNodes()

		/// <summary>
		/// Average shortest cable distance from n to the home-bearing nodes in nodesList; 0 when
		/// there are none.
		/// </summary>
		public double meanDistFromCluster(Node n, List<Node> nodesList)
		{
			List<Node> nl = nodesList.FindAll(x => x.numHomes > 0);
			if (nl == null || nl.Count == 0)
				return 0;
			double dist = 0;

			nl.ForEach(x => dist += regPolesDist[regPolesDict[x.BasePole], regPolesDict[n.BasePole]]);

			return (dist / nl.Count);
		} // meanDistFromCluster

		/// <summary>
		/// Shortest cable distance from n to the nearest home-bearing node in nodesList. An empty
		/// or home-less list returns 0, so any 120 threshold test against it passes.
		/// </summary>
		public double distFromCluster(Node n, List<Node> nodesList)
		{
			List<Node> nl = nodesList.FindAll(x => x.numHomes > 0);
			if (nl == null || nl.Count == 0)
				return 0;

			return nl.Min(x => regPolesDist[regPolesDict[x.BasePole], regPolesDict[n.BasePole]]);
		} // distFromCluster()

		/// <summary>
		/// Handles forks (three or more cable runs) that have been reached from at least two sides
		/// and leave at most one branch open. The fork joins its neighbouring clusters, merged into
		/// one where their total fits the cap, and takes its own homes. It then continues along the
		/// open branch if that branch is a plain line. Returns the number of homes clustered in
		/// this pass.
		/// </summary>
		public int processFork1Nodes()
		{
			int homesConnected = 1;
			Func<Node, List<Home>> freeHomes = n => new List<Home>(n.Homes.FindAll(x => x.cluster == null));

			homesConnected = 0;

			foreach (Node node in regionNodes)
			{
				if (node.numNodes < 3 || node.Assigned)
					continue;

				// Neighbour clusters are ordered largest first, so trimming drops the biggest. For
				// sizes 20, 8 and 5 with a cap of 24, the sum 33 is too big, so 20 is dropped and
				// 8 and 5 merge into 13.
				List<Node> assignedNodes = node.Nodes.FindAll(x => x.assignedCluster != null).OrderByDescending(x => x.assignedCluster.Nhomes).ToList();
				List<Node> assignedNeibs = node.Nodes.FindAll(x => x.Assigned).ToList();
				List<Node> unAssigned = node.Nodes.FindAll(x => !x.Assigned).OrderBy(x => MathX.Distance(x.BasePole.Coords, node.BasePole.Coords)).ToList();

				if (assignedNeibs == null || assignedNeibs.Count < 2 || unAssigned.Count > 1)
					continue;

				while (assignedNodes != null
					&& assignedNodes.Count > 0
					&& assignedNodes.Select(x => x.assignedCluster.Nhomes).Sum() > Params.MaxCluster)
					assignedNodes.Remove(assignedNodes[0]);

				// A cluster that is exactly full cannot take the fork, so it is skipped as well.
				while (assignedNodes != null
					&& assignedNodes.Count > 0
					&& assignedNodes[0].assignedCluster.Nhomes == Params.MaxCluster)
					assignedNodes.Remove(assignedNodes[0]);

				Cluster cls = null;

				if (assignedNodes != null && assignedNodes.Count > 0)
				{
					cls = assignedNodes[0].assignedCluster;

					// mergeClusters returns the first cluster unchanged when two neighbours
					// already share it.
					if (assignedNodes.Count > 1)
						for (int j = 1; j < assignedNodes.Count; j++)
							cls = mergeClusters(cls, assignedNodes[j].assignedCluster);
				}

				node.Assigned = true;

				if (cls != null && cls.Nhomes < Params.MaxCluster)
				{
					cls.nodeList.Add(node);
					node.assignedCluster = cls;
				}

				// Homes nearest the cluster's centre of mass are taken first, so when the cap is
				// reached it is the far homes that spill into a fresh cluster at this node.
				if (node.numHomes > 0)
				{
					if (cls == null)
					{
						cls = new Cluster();
						regionClusters.Add(cls);
						node.assignedCluster = cls;
						cls.nodeList.Add(node);
					}

					var sHomes = new List<Home>(node.Homes);
					if (cls != null && cls.nodeList.Count > 0)
					{
						PointF clCM = cls.CentreMass();
						sHomes.Sort((x, y) => Math.Sign(MathX.Distance(x.Coords, clCM) - MathX.Distance(y.Coords, clCM)));
					}

					foreach (Home home in sHomes)
					{
						if (home.cluster != null)
							continue;

						if (cls.Nhomes >= Params.MaxCluster)
						{
							cls = new Cluster();
							regionClusters.Add(cls);
							node.assignedCluster = cls;
							cls.nodeList.Add(node);
						}

						home.cluster = cls;
						home.Selected = true;
						cls.homeList.Add(home);
						cls.Nhomes++;
						homesConnected++;
					}
				}
				// Only a single open branch of degree 2 is walked; a leaf or fork beyond it is
				// left for later stages.
				if (unAssigned != null && unAssigned.Count == 1 && unAssigned[0].numNodes == 2)
					homesConnected += processLine(unAssigned[0], cls);
			}

			return homesConnected;
		} // processFork1Nodes()

		/// <summary>
		/// Handles one fork per call. Among unassigned nodes with at least two unassigned
		/// neighbours, ordered by most assigned neighbours, it takes the first with an assigned
		/// neighbour and at most two unassigned ones, so exactly two open branches. It joins or
		/// merges neighbouring clusters as processFork1Nodes does, takes its homes and walks each
		/// open line branch. Returns 1 after handling a node and 0 when none qualifies.
		/// </summary>
		public int processFork2Node()
		{
			int homesConnected = 1;
			Func<Node, List<Home>> freeHomes = n => new List<Home>(n.Homes.FindAll(x => x.cluster == null));

			Node node = null;
			Cluster cls = null;

			List<Node> nodes = (from n in regionNodes
								let assignedNeib = n.Nodes.FindAll(x => x.Assigned).Count()
								where n.numNodes - assignedNeib >= 2 && !n.Assigned
								orderby assignedNeib descending
								select n).ToList();

			homesConnected = 0;

			if (nodes == null || nodes.Count == 0)
			{
				return 0;
			}

			while (true)
			{
				if (nodes.Count == 0)
					return 0;
				node = nodes[0];

				var assignedNodes = node.Nodes.FindAll(x => x.assignedCluster != null).OrderByDescending(x => x.assignedCluster.Nhomes).ToList();
				// unAssigned collects the neighbours that are already Assigned; unAssigned2
				// collects the open ones, nearest first.
				var unAssigned = node.Nodes.FindAll(x => x.Assigned).ToList();
				var unAssigned2 = node.Nodes.FindAll(x => !x.Assigned).OrderBy(x => MathX.Distance(x.BasePole.Coords, node.BasePole.Coords)).ToList();
				nodes.Remove(node);

				if (!(unAssigned != null && unAssigned.Count >= 1 && unAssigned2.Count <= 2))
					continue;
				break;
			}
			// The selected node's neighbour lists are rebuilt here because the loop's variables
			// are scoped to the loop.
			var assignedNodes1 = node.Nodes.FindAll(x => x.assignedCluster != null).OrderByDescending(x => x.assignedCluster.Nhomes).ToList();
			var unAssigned1 = node.Nodes.FindAll(x => x.Assigned).ToList();
			var unAssigned3 = node.Nodes.FindAll(x => !x.Assigned).OrderBy(x => MathX.Distance(x.BasePole.Coords, node.BasePole.Coords)).ToList();
			while (assignedNodes1 != null && assignedNodes1.Count > 0 && assignedNodes1.Select(x => x.assignedCluster.Nhomes).Sum() > Params.MaxCluster)
				assignedNodes1.Remove(assignedNodes1[0]);

			while (assignedNodes1 != null && assignedNodes1.Count > 0 && assignedNodes1[0].assignedCluster.Nhomes == Params.MaxCluster)
				assignedNodes1.Remove(assignedNodes1[0]);

			cls = null;

			if (assignedNodes1 != null && assignedNodes1.Count > 0)
			{
				cls = assignedNodes1[0].assignedCluster;
				if (assignedNodes1.Count > 1)
				{
					for (int j = 1; j < assignedNodes1.Count; j++)
						cls = mergeClusters(cls, assignedNodes1[j].assignedCluster);
				}
			}

			node.Assigned = true;

			if (cls != null && cls.Nhomes < Params.MaxCluster)
			{
				cls.nodeList.Add(node);
				node.assignedCluster = cls;
			}

			// A node with homes always ends up with a cluster, created empty when no neighbour
			// cluster had room.
			if (node.numHomes > 0)
			{
				if (cls == null)
				{
					cls = new Cluster();
					regionClusters.Add(cls);
				}

				if (cls != null && cls.Nhomes < Params.MaxCluster && node.assignedCluster != cls)
				{
					cls.nodeList.Add(node);
					node.assignedCluster = cls;
				}

				var sHomes = new List<Home>(node.Homes);
				if (cls != null && cls.nodeList.Count > 0)
				{
					PointF clCM = cls.CentreMass();
					sHomes = sHomes.OrderBy(x => MathX.Distance(x.Coords, clCM)).ToList();
				}

				foreach (Home home in sHomes)
				{
					if (home.cluster != null)
						continue;

					if (cls.Nhomes >= Params.MaxCluster)
					{
						cls = new Cluster();
						regionClusters.Add(cls);
						node.assignedCluster = cls;
						cls.nodeList.Add(node);
					}

					home.cluster = cls;
					home.Selected = true;

					cls.homeList.Add(home);
					cls.Nhomes++;
					homesConnected++;
				}
			}
			// Each open branch that is a plain line is walked with the fork's last cluster.
			foreach (Node un in unAssigned3)
				if (un.numNodes == 2)
					homesConnected += processLine(un, cls);
			return 1;
		} // processFork2Node()

		/// <summary>
		/// Walks a chain of degree-2 nodes from nodeInitial, which must have one or two neighbours.
		/// It clusters each node's homes and stops at a fork, an already assigned node or a line
		/// end. If Nodes[0] is assigned, the walk moves away from it, and a leaf whose only
		/// neighbour is assigned returns 0. Otherwise the walk moves toward Nodes[0]. Returns the
		/// number of homes clustered.
		/// </summary>
		public int processLine(Node nodeInitial, Cluster clusterInitial)
		{
			int homesConnected = 0;
			Cluster cluster = clusterInitial;
			Node node = nodeInitial;

			if (!(node.Nodes != null && node.Nodes.Count != 0) || node.Nodes.Count > 2)
				return 0;

			Node prevNode = node.Nodes[0];

			if (!node.Nodes[0].Assigned)
			{
				if (node.Nodes.Count == 1)
					prevNode = null;
				else
					prevNode = node.Nodes[1];
			}
			else
			{
				if (node.Nodes.Count == 1)
					return 0;
			}

			do
			{
				// The carried cluster is dropped once the node is more than 120 from the cluster's
				// nearest home-bearing node, so one cluster does not stretch along a long line.
				if (cluster != null && distFromCluster(node, regionNodes.FindAll(x => x.assignedCluster == cluster)) > 120)
				{
					cluster = null;
				}

				// Nodes without homes are marked assigned but open no cluster.
				if (node.numHomes > 0 && cluster == null)
				{
					cluster = new Cluster();
					regionClusters.Add(cluster);
				}

				node.Assigned = true;

				var sHomes = new List<Home>(node.Homes);

				if (cluster != null && cluster.nodeList.Count > 0)
				{
					PointF clCM = cluster.CentreMass();
					sHomes.Sort((x, y) => Math.Sign(MathX.Distance(x.Coords, clCM) - MathX.Distance(y.Coords, clCM)));
				}

				// A full cluster does not take the node; the node's first home then opens a new
				// cluster below.
				if (cluster != null && cluster.Nhomes < Params.MaxCluster)
				{
					node.assignedCluster = cluster;
					cluster.nodeList.Add(node);
				}

				foreach (Home home in sHomes)
				{
					if (home.cluster != null)
						continue;

					if (cluster.Nhomes >= Params.MaxCluster)
					{
						cluster = new Cluster();
						regionClusters.Add(cluster);

						node.assignedCluster = cluster;
						node.Assigned = true;

						cluster.nodeList.Add(node);
					}

					home.cluster = cluster;
					home.Selected = true;

					cluster.homeList.Add(home);
					cluster.Nhomes++;
					homesConnected++;
				}

				// Steps to the neighbour that is not prevNode; reaching a leaf from its only
				// neighbour ends the walk.
				Node pn = node;
				if (node.Nodes[0] == prevNode)
				{
					if (node.numNodes == 1)
						break;

					node = node.Nodes[1];
				}
				else
					node = node.Nodes[0];
				prevNode = pn;

			}
			while (node.numNodes <= 2 && node.Assigned == false);

			return homesConnected;
		} // processLine()

		/// <summary>
		/// Folds cl2 into cl1 and returns cl1: nodes and homes are repointed, cl2 leaves
		/// regionClusters, and Nhomes is recounted from the joined home list. No cap is checked
		/// here, so the callers test the combined size first.
		/// </summary>
		public Cluster mergeClusters(Cluster cl1, Cluster cl2)
		{
			if (cl1 == cl2)
				return cl1;
			else
			{
				regionNodes.ForEach(x => { if (x.assignedCluster == cl2) x.assignedCluster = cl1; });

				regionClusters.Remove(cl2);
				cl2.homeList.ForEach(x => x.cluster = cl1);

				cl1.homeList.AddRange(cl2.homeList); // вставить список без перезаписи

				cl1.nodeList.AddRange(cl2.nodeList);
				cl1.Nhomes = cl1.homeList.Count;

				cl1.buildWrappingPolygon();

				return cl1;
			}
		} // mergeClusters()

		/// <summary>
		/// Walks a line inward from every leaf with no starting cluster. It iterates a copy because
		/// each leaf is removed from the list passed in, which is always empty afterwards.
		/// </summary>
		public void processLeaves(List<Node> leaves)
		{
			Func<Node, List<Home>> freeHomes = n => new List<Home>(n.Homes.FindAll(x => x.cluster == null));

			List<Node> tmpLeaves = new List<Node>(leaves);

			foreach (Node node in tmpLeaves)
			{
				int nn = regionClusters.Count;
				processLine(node, null);
				leaves.Remove(node);
			}
		} // processLeaves()

		/// <summary>
		/// Picks up home-bearing nodes that the line and fork stages never reached. The node with
		/// the most assigned neighbours is clustered first, joining the smallest neighbouring
		/// cluster if that cluster is within 120. Lines are then walked from remaining nodes with
		/// exactly one unassigned neighbour until a walk clusters nothing. A positive return sends
		/// process back to stage 1.
		/// </summary>
		public int processIslands()
		{
			int homesConnected = 0;

			List<Node> leftNodes = new List<Node>();

			// remaining nodes check

			if (!(leftNodes = regionNodes.FindAll(x => x.numHomes > 0 && !x.Assigned)).Any()) return 0;

			var casNodes = (from n in leftNodes
							let ns = n.Nodes.Count(x => x.Assigned)
							orderby ns descending
							select n).ToList();

			Node casNode = casNodes.First();

			// Smallest neighbouring cluster by home count, or null when no assigned neighbour has one.
			Cluster cls = (from x in casNode.Nodes where x.Assigned && x.assignedCluster != null orderby x.assignedCluster.Nhomes select x.assignedCluster).FirstOrDefault();

			assignNode(ref homesConnected, ref cls, casNode);

			int homesConn2 = 0;
			do
			{
				List<Node> lineNodes = (from n in leftNodes
										let ns = n.Nodes.Count(x => x.Assigned)
										where !n.Assigned && n.Nodes.Count - ns == 1
										orderby ns descending
										select n).ToList();

				homesConn2 = 0;

				if (lineNodes.Any())
				{

					casNode = lineNodes[0];
					cls = (from x in casNode.Nodes where x.Assigned && x.assignedCluster != null orderby x.assignedCluster.Nhomes select x.assignedCluster).FirstOrDefault();
					// The walk starts with no cluster, so its first node with homes opens a new
					// one.
					homesConn2 = processLine(casNode, null);

					homesConnected += homesConn2;
				}
			}
			while (homesConn2 > 0);

			return homesConnected;
		} // processIslands()

		/// <summary>
		/// Clusters one node's homes into cluster. cluster is passed by ref, so the caller sees any
		/// new cluster opened when the given one is too far (over 120 from its nearest home-bearing
		/// node) or fills up; homesConnected is increased by the homes placed.
		/// </summary>
		private void assignNode(ref int homesConnected, ref Cluster cluster, Node node)
		{
			if (cluster != null && distFromCluster(node, cluster.nodeList) > 120)
				cluster = null;

			if (node.numHomes > 0 && cluster == null)
			{
				cluster = new Cluster();
				regionClusters.Add(cluster);
			}

			node.Assigned = true;

			var sHomes = new List<Home>(node.Homes);

			if (cluster != null && cluster.nodeList.Count > 0)
			{
				PointF clCM = cluster.CentreMass();
				sHomes.Sort((x, y) => Math.Sign(MathX.Distance(x.Coords, clCM) - MathX.Distance(y.Coords, clCM)));
			}

			if (cluster != null && cluster.Nhomes < Params.MaxCluster)
			{
				node.assignedCluster = cluster;
				cluster.nodeList.Add(node);
			}

			foreach (Home home in sHomes)
			{
				if (home.cluster != null)
					continue;

				if (cluster.Nhomes >= Params.MaxCluster)
				{
					cluster = new Cluster();
					regionClusters.Add(cluster);

					node.assignedCluster = cluster;
					node.Assigned = true;

					cluster.nodeList.Add(node);
				}

				home.cluster = cluster;
				home.Selected = true;

				cluster.homeList.Add(home);
				cluster.Nhomes++;
				homesConnected++;
			}
		}

		/// <summary>
		/// Keeps only home-bearing poles and poles that lie on some shortest cable path between two
		/// home-bearing nodes, then removes the other poles, their nodes and every cable run touching
		/// a removed pole.
		/// Needs regPolesDist and regPolesNext built for the current pole list, and leaves them
		/// stale afterwards.
		/// </summary>
		public void cleanUnusedPoles()
		{
			Dictionary<Pole, bool> poleIsUsed = new Dictionary<Pole, bool>();

			for (int j = 0; j < regionNodes.Count; j++)
			{
				if (regionNodes[j].numHomes == 0)
					continue;
				poleIsUsed[regionNodes[j].BasePole] = true;
				for (int k = j + 1; k < regionNodes.Count; k++)
				{
					if (regionNodes[k].numHomes == 0)
						continue;

					Pole p1 = regionNodes[j].BasePole, p2 = regionNodes[k].BasePole;

					List<Pole> jkPath = regGetPath(p1, p2);
					// Unreachable pairs contribute no poles.
					if (jkPath == null)
						continue;

					foreach (Pole p in jkPath)
						poleIsUsed[p] = true;
				}
			}

			regionCableRuns.RemoveAll(x => { Pole p1 = x.Pole1, p2 = x.Pole2; return !(poleIsUsed.ContainsKey(p1) && poleIsUsed.ContainsKey(p2)); });
			regionPoles.RemoveAll(x => !poleIsUsed.ContainsKey(x));
			regionNodes.RemoveAll(x => !poleIsUsed.ContainsKey(x.BasePole));
		}

		/// <summary>
		/// Creates one Node per pole with its homes and adjacency. Homes come from home runs
		/// grouped by pole, skipping homes already Connected. Each cable run links its two nodes
		/// both ways and counts toward both numNodes. A cable run whose pole is not in regionPoles
		/// makes the poleNode lookup throw KeyNotFoundException.
		/// </summary>
		public void buildNodes()
		{
			regionNodes = new List<Node>();

			Dictionary<Pole, List<Home>> homesPole = new Dictionary<Pole, List<Home>>();

			foreach (HomeRun hr in regionHomeRuns)
			{
				Home h = hr.Home;
				Pole p = hr.Pole;

				if (h.Connected)
					continue;

				if (!homesPole.ContainsKey(p))
					homesPole[p] = new List<Home>();

				homesPole[p].Add(h);
			}

			poleNode = new Dictionary<Pole, Node>();

			foreach (Pole p in regionPoles)
			{
				Node nd = new Node(p);

				poleNode[p] = nd; // for fast access from other nodes

				regionNodes.Add(nd);
				nd.numHomes = 0;
				nd.numNodes = 0;

				if (homesPole.ContainsKey(p))
				{
					nd.Homes.AddRange(homesPole[p]);
					nd.numHomes = nd.Homes.Count;
				}
				nd.numHomes = nd.Homes.Count;
			}

			// building nodes ---------------------------------------

			foreach (CableRun cr in regionCableRuns)
			{
				Node nd1 = poleNode[cr.Pole1], nd2 = poleNode[cr.Pole2];

				nd1.Nodes.Add(nd2);
				nd1.CableRuns.Add(cr);
				nd1.numNodes++;

				nd2.Nodes.Add(nd1);
				nd2.CableRuns.Add(cr);
				nd2.numNodes++;
			}
		} // buildNodes()

		/// <summary>
		/// Indexes regionPoles in list order, then fills regPolesDist with all-pairs shortest cable
		/// lengths and regPolesNext with first hops. Direct runs seed both directions. Relaxing
		/// through each pole in turn shortens paths, and a shortened j-to-k path inherits the first
		/// hop of its j-to-used leg. The cost is cubic in the number of poles.
		/// </summary>
		public void regEvalPolesDist()
		{
			regPolesDict = new Dictionary<Pole, int>();

			int i = 0;
			foreach (Pole p in regionPoles)
				regPolesDict.Add(p, i++);

			regPolesDist = new float[regionPoles.Count, regionPoles.Count];
			regPolesNext = new Pole[regionPoles.Count, regionPoles.Count];

			for (int j = 0; j < i; j++)
			{
				for (int k = 0; k < i; k++)
				{
					regPolesDist[j, k] = Params.INFINITY;
					regPolesNext[j, k] = null;
				}

				regPolesDist[j, j] = 0;
				regPolesNext[j, j] = regionPoles[j];
			}

			foreach (CableRun cr in regionCableRuns)
			{
				int j1 = regPolesDict[cr.Pole1], k1 = regPolesDict[cr.Pole2];
				regPolesDist[j1, k1] = cr.Length;
				regPolesDist[k1, j1] = cr.Length;
				regPolesNext[j1, k1] = regionPoles[k1];
				regPolesNext[k1, j1] = regionPoles[j1];
			}

			// Floyd–Warshall algorithm modified
			for (int used = 0; used < i; used++)
			{
				for (int j2 = 0; j2 < i; j2++)
				{
					// Skipping unreachable legs keeps INFINITY + INFINITY from being summed.
					for (int k2 = 0; k2 < i; k2++)
						if (regPolesDist[j2, used] < Params.INFINITY 
							&& regPolesDist[used, k2] < Params.INFINITY
							&& regPolesDist[j2, k2] > regPolesDist[j2, used] + regPolesDist[used, k2])
						{
							regPolesDist[j2, k2] = regPolesDist[j2, used] + regPolesDist[used, k2] ;
							regPolesNext[j2, k2] = regPolesNext[j2, used];
						}
				}
			}
		} // regEvalPolesDist()

		/// <summary>
		/// Lists the poles from p1 to p2, both included, by following first hops. Returns null when
		/// p2 is unreachable, and just p1 when the two are equal, because each pole's entry to
		/// itself is itself. Both poles must be in regPolesDict.
		/// </summary>
		public List<Pole> regGetPath(Pole p1, Pole p2)
		{
			if (regPolesNext[regPolesDict[p1], regPolesDict[p2]] == null)
			return null;

			List<Pole> PolesPath = new List<Pole> { p1 };

			while(p1 != p2)
			{
				p1 = regPolesNext[regPolesDict[p1], regPolesDict[p2]];
				PolesPath.Add(p1);
			}
			return PolesPath;

		} // regGetPath()

		/// <summary>
		/// Clears to white and paints in layers: nodes, cable runs, poles, clusters, then homes,
		/// each layer drawn over the one before.
		/// </summary>
		public void regionRedraw(Graphics gr)
		{
			Graphics Graph = gr;
			Graph.SmoothingMode = SmoothingMode.HighQuality;
			Graph.Clear(Color.White);

			if (regionNodes != null)
				regionNodes.ForEach(x => { if (x != null) x.Draw(Graph); });

			if (regionCableRuns != null)
				regionCableRuns.ForEach(x => x.Draw(Graph));

			if (regionPoles != null)
				regionPoles.ForEach(x => x.Draw(Graph));

			if (regionClusters != null)
				regionClusters.ForEach(x => x.Draw(Graph));

			regionHomes.ForEach(x => { if (x != null) x.Draw(Graph); });
		} // regionRedraw()

		/// <summary>
		/// Same painting, onto the Graphics given to the constructor.
		/// </summary>
		public void regionRedraw()
		{
			Graphics Graph = regGraph;
			Graph.SmoothingMode = SmoothingMode.HighQuality;
			Graph.Clear(Color.White);

			if (regionNodes != null)
				regionNodes.ForEach(x => { if (x != null) x.Draw(Graph); });

			if (regionCableRuns != null)
				regionCableRuns.ForEach(x => x.Draw(Graph));

			if (regionPoles != null)
				regionPoles.ForEach(x => x.Draw(Graph));

			if (regionClusters != null)
				regionClusters.ForEach(x => x.Draw(Graph));

			regionHomes.ForEach(x => { if (x != null) x.Draw(Graph); });
		} // regionRedraw()
	}
}
