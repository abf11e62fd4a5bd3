namespace Fenrivio {
	/// <summary>
	/// Represents a longitude, the coordinate denoting East-West position.
	/// </summary>
	/// <remarks>
	/// A structure that represents a longitude.  The underlying value is the decimal
	/// number that represents the sum of the degrees, minutes, seconds, and millisecond
	/// portions of a longitude.  The value of this number must be in the range [-180, 180]
	/// global side.  A positive value represents the East half, and
	/// a negative value represents the West half.
	/// </remarks>
	public struct Longitude {
		/// <summary>
		/// Constructs a new <see cref="Longitude"/> with an initial value.
		/// </summary>
		/// <param name="degrees">A decimal value representing degrees, where West is
		/// the negative half of the map.</param>
		public Longitude(float degrees) {
			// The value is stored as given, with no range check and no clamping, so values outside
			// [-180, 180] and NaN pass through unchanged.
			totalDegrees = degrees;
		}
		/// <summary>
		/// Gets a decimal value representing the total degrees, where
		/// West is the negative half of the map.
		/// </summary>
		/// <value>A decimal value representing the total degrees, where
		/// West is the negative half of the map.</value>
		public float TotalDegrees {
			get {
				return totalDegrees;
			}
		}
		/// <summary>
		/// Gets a value indicating whether this value is in the West Hemisphere.
		/// </summary>
		/// <value>False if this value is in the East hemisphere; true if this value is
		/// in the West hemisphere.</value>
		public bool IsNegative {
			get {
				return this.totalDegrees < 0;
			}
		}
		/// <summary>
		/// Gets the degrees portion of the complete longitude.  If <see cref="IsNegative"/>
		/// returns true, consider this value negative.
		/// </summary>
		/// <value>The degrees portion of the complete longitude.  If <see cref="IsNegative"/>
		/// returns true, consider this value negative.</value>
		public int Degrees {
			get {
				// The cast truncates toward zero after taking the absolute value, so -122.5 gives
				// 122 and the sign is carried only by IsNegative.
				return (int)(this.totalDegrees < 0 ? -this.totalDegrees : this.totalDegrees);
			}
		}
		/// <summary>
		/// Gets the minutes portion of the complete longitude.  This value will always be
		/// positive, regardless of the <see cref="IsNegative"/> property's value.
		/// </summary>
		/// <value>The minutes portion of the complete longitude.  This value will always be
		/// positive, regardless of the <see cref="IsNegative"/> property's value.</value>
		public int Minutes {
			get {
				// Multiplying by 60 and taking the remainder by 60 keeps only the fraction of a
				// degree. For 122.5 this gives 30.
				return this.totalDegrees < 0 ? (int)(-this.totalDegrees * 60 % 60) : (int)(this.totalDegrees * 60 % 60);
			}
		}
		/// <summary>
		/// Gets the minutes portion of the complete longitude.  This value will always be
		/// positive, regardless of the <see cref="IsNegative"/> property's value.
		/// </summary>
		/// <value>The minutes portion of the complete longitude.  This value will always be
		/// positive, regardless of the <see cref="IsNegative"/> property's value.</value>
		public float DecimalMinutes {
			get {
				// This keeps the fraction of a minute that Minutes drops. For 122.5 it is 30.0,
				// limited by float precision.
				return this.totalDegrees < 0 ? -this.totalDegrees * 60 % 60 : this.totalDegrees * 60 % 60;
			}
		}
		/// <summary>
		/// Gets the seconds portion of the complete longitude.  This value will always be
		/// positive, regardless of the <see cref="IsNegative"/> property's value.
		/// </summary>
		/// <value>The seconds portion of the complete longitude.  This value will always be
		/// positive, regardless of the <see cref="IsNegative"/> property's value.</value>
		public int Seconds {
			get {
				// The total is scaled to seconds and reduced modulo 60. For 122.5 that is 441000
				// seconds, which gives 0.
				return this.totalDegrees < 0 ? (int)(-this.totalDegrees * 3600 % 60) : (int)(this.totalDegrees * 3600 % 60);
			}
		}
		/// <summary>
		/// Gets the milliseconds portion of the complete longitude.  This value will always be
		/// positive, regardless of the <see cref="IsNegative"/> property's value.
		/// </summary>
		/// <value>The milliseconds portion of the complete longitude.  This value will always be
		/// positive, regardless of the <see cref="IsNegative"/> property's value.</value>
		public int Milliseconds {
			get {
				// The total is scaled to milliseconds and reduced modulo 1000. Float has about
				// seven significant digits, so this part is not exact for most inputs.
				return this.totalDegrees < 0 ? (int)(-this.totalDegrees * 3600000 % 1000) : (int)(this.totalDegrees * 3600000 % 1000);
			}
		}
		
		/// <summary>
		/// Returns a human-readable string that represents this instance.
		/// </summary>
		/// <returns>A human-readable string that represents this instance.</returns>
		public override string ToString() {
			// Only whole degrees and decimal minutes are printed, with the hemisphere letter
			// replacing the sign. -122.5 prints as 122° 30.0000' W.
			return string.Format(LONGITUDE_FORMAT, Degrees, DecimalMinutes, IsNegative ? WEST_CHAR : EAST_CHAR);
		}
		
		/// <summary>
		/// The format uses the current culture, so the decimal separator in the minutes part can
		/// differ between machines.
		/// </summary>
		const string
			LONGITUDE_FORMAT = "{0}\u00b0 {1:0.0000}' {2}";
		const char
			WEST_CHAR = 'W',
			EAST_CHAR = 'E';
		/// <summary>
		/// This is the only state, and the default struct value is 0, which reads as East.
		/// </summary>
		float totalDegrees;
	}
}
