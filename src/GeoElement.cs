/*
 * Base class for map elements. Each new element takes the next value of a shared static counter as
 * its id and starts at map point (0,0), while its geographic coordinates are set separately.
 */
using System;
using System.Drawing;

namespace GartaRex
{
	//----- Общий элемент на карте -----
	[Serializable]
	public class GeoElement : Element
	{
		static int NumberGeoElements; //счетчик установленных устройств
		
		//координаты элемента на карте в геоданных
		public PointD GeoElemCoords;
		public PointF Coords;
		
		static GeoElement()
		{
			NumberGeoElements = 0;
		}

		protected GeoElement()
		{
			NumberGeoElements++;
			id = NumberGeoElements;
			Coords = new PointF(0, 0);
		}

		public void SetCoords(float x, float y)
		{
			Coords = new PointF(x, y);
		}

		public void SetGeoCoords(double xlon, double ylat)
		{
			GeoElemCoords = new PointD(xlon, ylat);
		}
	}
}
