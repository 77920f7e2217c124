/*
 * Plain serializable record of an integer array and four strings, with no behavior.
 */
using UnityEngine;

[System.Serializable]
public class SaveData {
	
	public int[] iaChoices;

	public string sSetting;
	public string sColor;
	public string sTime;
	public string sDate;
}
