/*
 * Draws a fixed 428 by 200 line chart of the most recent values, with the newest at the right
 * edge. It is scaled so the largest visible value, at least 10, reaches the top. addPoint queues
 * each value, updates the maximum and its label, and rebuilds the whole path geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace _7Downloader.LineGraph
{
	public partial class LineGraph : UserControl
	{
		private int graphHeight, graphWidth;
		private Queue<int> points;
		/// <summary>
		/// The queue holds numPoints + 1 values, which gives numPoints segments across the width.
		/// </summary>
		private int numPoints = 20;
		private int maxPoint;

		public LineGraph()
		{
			InitializeComponent();

			graphHeight = 200;
			graphWidth = 428;
			points = new Queue<int>();

			maxPoint = 10;
			GenerateLeftBorder();	
			CreateGraph();
		}

		public void addPoint(int value)
		{
			points.Enqueue(value);

			maxPoint = Math.Max(maxPoint, value);

			if (points.Count > numPoints + 1)
			{
				int pointRemoved = points.Dequeue();
				if (pointRemoved >= maxPoint)
				{
					// When the dropped value was the maximum, the maximum is recomputed from the
					// rest, never below 10.
					maxPoint = 10;
					foreach (int point in points)
						maxPoint = Math.Max(maxPoint, point);
				}
			}

			GenerateLeftBorder();

			CreateGraph();
		}

		private void GenerateLeftBorder()
		{
			maxPointLabel.Text = maxPoint.ToString();
		}

		private void CreateGraph()
		{
			if (points == null) return;

			GeometryGroup lines = new GeometryGroup();
			for (int i = 0; i < points.Count - 1; ++i)
			{
				LineGeometry l = new LineGeometry();

				// Segment i runs from the i-th newest value to the next older one, each step 428 /
				// 20 = 21.4 pixels further left; y is graphHeight * (1 - value / maxPoint), so 5
				// with maxPoint 10 gives 100.
				l.StartPoint = new Point(graphWidth - i * ((float)graphWidth / numPoints),
					graphHeight - graphHeight * ((float)points.ElementAt(points.Count - i - 1) / maxPoint));

				l.EndPoint = new Point(graphWidth - (i + 1) * ((float)graphWidth / numPoints),
					graphHeight - graphHeight * ((float)points.ElementAt(points.Count - i - 2) / maxPoint));

				// Segments with both ends on the bottom edge, where both values are zero, are not
				// drawn.
				if (l.EndPoint.Y == graphHeight && l.StartPoint.Y == graphHeight)
					continue;

				lines.Children.Add(l);
			}

			dataPath.Data = lines;
		}
	}
}
