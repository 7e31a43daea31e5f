/*
 * Plain data holders with no behaviour; each page holds an array of rows.
 */
using System;
using System.Windows.Forms;

internal class Row { public string Label, Info, Action; public string[] Names; public int Index, Default; }

internal class Page { public string Name, Info; public Row[] Rows; }
