/*
 * Lists hardware test patterns and the scopes they can target.
 */
namespace LedMatrixArtNetStudio.Effects;
public enum TestScope{System,Controller,Port,Strip,Universe,Pixel}
public enum TestPattern{Red,Green,Blue,White,Black,Rainbow,Chase,SinglePixel,PixelCounter,OddEven}
