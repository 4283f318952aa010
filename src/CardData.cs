/*
 * Holds an Id and a Pin as plain get/set strings over backing fields, with no checks, so both
 * start null.
 */
namespace CalreMex
{
	public class CardData
	{
		#region Costruttori
		public CardData()
		{
		}
		#endregion

		#region Properties
		private string _id;
		public string Id
		{
			get
			{
				return _id;
			}
			set
			{
				_id = value;
			}
		}

		private string _pin;
		public string Pin
		{
			get
			{
				return _pin;
			}
			set
			{
				_pin = value;
			}
		}

		#endregion

	}	//	end of CardData
}		//	end of CalreMex
