// The MTP files name the CoffeeShare.Common types as Common.*.
global using Common = CoffeeShare.Common;
