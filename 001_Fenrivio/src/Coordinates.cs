namespace Fenrivio {
	/// <summary>
	/// Represents a location in a coordinate system, as represented by a
	/// <see cref="Latitude"/> value and a <see cref="Longitude"/> value.
	/// </summary>
	public struct Coordinates {
		/// <summary>
		/// Constructs a new <see cref="Coordinates"/> instance with the specified
		/// latitude and longitude values.
		/// </summary>
		/// <param name="latitude">The latitude value.</param>
		/// <param name="longitude">The longitude value.</param>
		public Coordinates(float latitude, float longitude) {
			// Neither part is range-checked here, so any float is accepted and stored as given.
			this.latitude = new Latitude(latitude);
			this.longitude = new Longitude(longitude);
		}
		/// <summary>
		/// Gets the latitude portion of the current location.
		/// </summary>
		/// <value>A <see cref="Latitude"/> value representing the current latitude.
		/// </value>
		public Latitude Latitude {
			get {
				return latitude;
			}
		}
		/// <summary>
		/// Gets the longitude portion of the current location.
		/// </summary>
		/// <value>A <see cref="Longitude"/> value representing the current longitude.
		/// </value>
		public Longitude Longitude {
			get {
				return longitude;
			}
		}
		
		/// <summary>
		/// Returns a human-readable string that represents this instance.
		/// </summary>
		/// <returns>A human-readable string that represents this instance.</returns>
		public override string ToString() {
			// Each part formats itself, for example "12° 45.1500' N 122° 30.0000' W".
			return string.Format(FORMAT_STRING, Latitude, Longitude);
		}
		
		Latitude latitude;
		Longitude longitude;
		
		/// <summary>
		/// A single space separates the latitude text from the longitude text.
		/// </summary>
		const string
			FORMAT_STRING = "{0} {1}";
	}
}
