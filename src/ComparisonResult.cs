/*
 * Three-way ordering result whose members take the implicit values -1, 0 and 1.
 */
#region Interface

internal enum ComparisonResult : int { 
	NSOrderedAscending = -1,
	NSOrderedSame, 
	NSOrderedDescending
};

#endregion Interface
