/*
 * Three update urgency levels with implicit values 0, 1 and 2.
 */
namespace Zalbelor.Net.Update;

public enum UpdateUrgency { Optional, Manual, Force }
