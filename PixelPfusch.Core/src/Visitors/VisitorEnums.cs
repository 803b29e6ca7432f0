/*
 * The visitor kinds, and the three stages of a visit: approach, act, leave.
 */
namespace PixelPfusch.Core.Visitors;

public enum VisitorKind { Meteor, Truck, Mixer, Tank, Ufo, Band }

public enum VisitorStage { Approach, Act, Leave }
