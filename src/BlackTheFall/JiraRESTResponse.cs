/*
 * A plain serializable record holding an integer id plus key and self strings.
 */
using System;
using UnityEngine;

namespace BlackTheFall
{
	[Serializable]
	internal class JiraRESTResponse
	{
		public int id;
		public string key;
		public string self;
	}
}
