/*
 * Plain field-only containers with no behavior: item and tier entries carry a color, count and
 * sort order, while stage, enemy and player entries pair a name with seconds, a value or damage.
 */
using UnityEngine;
using UnityEngine.UI;
using RoR2;
using RoR2.Stats;
using RoR2.Skills;
namespace RunCard
{
	class CardItem
	{
		public Sprite icon;
		public Texture background;
		public int count;
		public Color border;
		public int order;
	}
	class StageResult
	{
		public string name;
		public float seconds;
		public int itemsGained;
	}
	class CardEnemy
	{
		public string name;
		public Texture portrait;
		public ulong value;
	}
	class CardTier
	{
		public Color color;
		public int count;
		public int order;
	}
	class CardPlayer
	{
		public string name;
		public ulong damage;
		public bool self;
	}
}
