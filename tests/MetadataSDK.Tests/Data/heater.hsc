<?xml version="1.0" encoding="utf-8"?>
<!-- A HYSYS case as the simulator exports it to XML: the case definition, the PFD, the data tables and the extraction sections. -->
<HysysCase>
  <CaseDefinition>
    <CaseDescription><CaseName>Methanol feed heating</CaseName><CaseMode>SteadyState</CaseMode><HscFileRevision>8905</HscFileRevision></CaseDescription>
    <CaseProperties><Notes><Value>Feed pump and heater</Value></Notes></CaseProperties>
    <Basis>
      <ComponentLists><ComponentList><Components>
        <Component><ComponentName><Value>H2O</Value></ComponentName><ComponentFormula><Value>H2O</Value></ComponentFormula></Component>
        <Component><ComponentName><Value>Methanol</Value></ComponentName><ComponentFormula><Value>CH3OH</Value></ComponentFormula></Component>
      </Components></ComponentList></ComponentLists>
      <FluidPackages><FluidPackage><FluidPackageData><PropertyPackage><PropPackage><Value>NRTL</Value></PropPackage></PropertyPackage></FluidPackageData></FluidPackage></FluidPackages>
    </Basis>
    <FlowSheetObjects>
      <PumpOpObject><TaggedName>P-100</TaggedName><Type>PumpOpObject</Type></PumpOpObject>
      <HeaterOpObject><TaggedName>E-100</TaggedName><Type>HeaterOpObject</Type></HeaterOpObject>
      <PropertyTableObject><TaggedName>PT-1</TaggedName><Type>PropertyTableObject</Type></PropertyTableObject>
      <MaterialStreamObject><TaggedName>1</TaggedName><Type>MaterialStreamObject</Type></MaterialStreamObject>
      <MaterialStreamObject><TaggedName>2</TaggedName><Type>MaterialStreamObject</Type></MaterialStreamObject>
      <MaterialStreamObject><TaggedName>3</TaggedName><Type>MaterialStreamObject</Type></MaterialStreamObject>
      <EnergyStreamObject><TaggedName>Q-100</TaggedName><Type>EnergyStreamObject</Type></EnergyStreamObject>
    </FlowSheetObjects>
    <MODELTABLES><Table Name="DT-1" Flowsheet="Main" HasValues="True"><Rows><Row Name="Temperature" Value="60" Unit="C" Object="3" Path="3.Temperature" /></Rows></Table></MODELTABLES>
  </CaseDefinition>
  <DataTables>
    <DataTable name="DT-1"><Row value="60" units="C"><Object>3</Object><Moniker>3.Temperature</Moniker><Variable>Temperature</Variable></Row></DataTable>
  </DataTables>
  <HysysPFD>
    <Block>
      <name>P-100</name>
      <Model>PumpOpObject</Model>
      <Icon>Pump</Icon>
      <X>200</X>
      <Y>200</Y>
      <LabelX>200</LabelX>
      <LabelY>240</LabelY>
      <Width>40</Width>
      <Height>40</Height>
    </Block>
    <Block>
      <name>E-100</name>
      <Model>HeaterOpObject</Model>
      <Icon>Heater</Icon>
      <X>400</X>
      <Y>200</Y>
      <LabelX>400</LabelX>
      <LabelY>240</LabelY>
      <Width>40</Width>
      <Height>40</Height>
    </Block>
    <Stream name="1" type="1" temperature="25" temperatureUnit="C" presure="101.3" presureUnit="kPa" moleflow="40.2" moleflowUnit="kgmole/h" massflow="1000" massflowUnit="kg/h" stdliqvolflow="1.111" stdliqvolflowUnit="m3/h" vaporfraction="0">
      <name>1</name>
      <Model>MaterialStreamObject</Model>
      <Icon>Material</Icon>
      <X>120</X>
      <Y>200</Y>
      <LabelX>120</LabelX>
      <LabelY>180</LabelY>
      <Width>20</Width>
      <Height>20</Height>
      <Nozzle type="out">
        <OtherNozzle name="Feed" owner="P-100" />
        <Point><X>60</X><Y>200</Y></Point>
        <Point><X>180</X><Y>200</Y></Point>
      </Nozzle>
      <Composition><component>H2O</component><molarfraction>0.6</molarfraction><massfraction>0.46</massfraction></Composition>
      <Composition><component>Methanol</component><molarfraction>0.4</molarfraction><massfraction>0.54</massfraction></Composition>
      <vaporfraction>0</vaporfraction>
      <massflow>1000</massflow>
      <massflowUnit>kg/h</massflowUnit>
      <temperature>25</temperature>
      <temperatureUnit>C</temperatureUnit>
      <pressure>101.3</pressure>
      <pressureUnit>kPa</pressureUnit>
      <moleflow>40.2</moleflow>
      <moleflowUnit>kgmole/h</moleflowUnit>
    </Stream>
    <Stream name="2" type="2" temperature="25.4" temperatureUnit="C" presure="500" presureUnit="kPa" moleflow="40.2" moleflowUnit="kgmole/h" massflow="1000" massflowUnit="kg/h" stdliqvolflow="1.111" stdliqvolflowUnit="m3/h" vaporfraction="0">
      <name>2</name>
      <Model>MaterialStreamObject</Model>
      <Icon>Material</Icon>
      <X>300</X>
      <Y>200</Y>
      <LabelX>300</LabelX>
      <LabelY>180</LabelY>
      <Width>20</Width>
      <Height>20</Height>
      <Nozzle type="in">
        <OtherNozzle name="Product" owner="P-100" />
        <Point><X>220</X><Y>200</Y></Point>
        <Point><X>380</X><Y>200</Y></Point>
      </Nozzle>
      <Nozzle type="out">
        <OtherNozzle name="Feed" owner="E-100" />
      </Nozzle>
      <Composition><component>H2O</component><molarfraction>0.6</molarfraction><massfraction>0.46</massfraction></Composition>
      <Composition><component>Methanol</component><molarfraction>0.4</molarfraction><massfraction>0.54</massfraction></Composition>
      <vaporfraction>0</vaporfraction>
      <massflow>1000</massflow>
      <massflowUnit>kg/h</massflowUnit>
      <temperature>25.4</temperature>
      <temperatureUnit>C</temperatureUnit>
      <pressure>500</pressure>
      <pressureUnit>kPa</pressureUnit>
      <moleflow>40.2</moleflow>
      <moleflowUnit>kgmole/h</moleflowUnit>
    </Stream>
    <Stream name="3" type="3" temperature="80" temperatureUnit="C" presure="480" presureUnit="kPa" moleflow="40.2" moleflowUnit="kgmole/h" massflow="1000" massflowUnit="kg/h" stdliqvolflow="1.111" stdliqvolflowUnit="m3/h" vaporfraction="0.3">
      <name>3</name>
      <Model>MaterialStreamObject</Model>
      <Icon>Material</Icon>
      <X>500</X>
      <Y>200</Y>
      <LabelX>500</LabelX>
      <LabelY>180</LabelY>
      <Width>20</Width>
      <Height>20</Height>
      <Nozzle type="in">
        <OtherNozzle name="Product" owner="E-100" />
        <Point><X>420</X><Y>200</Y></Point>
        <Point><X>560</X><Y>200</Y></Point>
      </Nozzle>
      <Composition><component>H2O</component><molarfraction>0.6</molarfraction><massfraction>0.46</massfraction></Composition>
      <Composition><component>Methanol</component><molarfraction>0.4</molarfraction><massfraction>0.54</massfraction></Composition>
      <vaporfraction>0.3</vaporfraction>
      <massflow>1000</massflow>
      <massflowUnit>kg/h</massflowUnit>
      <temperature>80</temperature>
      <temperatureUnit>C</temperatureUnit>
      <pressure>480</pressure>
      <pressureUnit>kPa</pressureUnit>
      <moleflow>40.2</moleflow>
      <moleflowUnit>kgmole/h</moleflowUnit>
    </Stream>
    <Stream name="Q-100" type="Q-100">
      <name>Q-100</name>
      <Model>EnergyStreamObject</Model>
      <Icon>Energy</Icon>
      <X>400</X>
      <Y>300</Y>
      <LabelX>420</LabelX>
      <LabelY>300</LabelY>
      <Width>20</Width>
      <Height>20</Height>
      <Nozzle type="out">
        <OtherNozzle name="Energy" owner="E-100" />
        <Point><X>400</X><Y>320</Y></Point>
        <Point><X>400</X><Y>220</Y></Point>
      </Nozzle>
    </Stream>
    <DataTable><name>DT-1</name><X>200</X><Y>320</Y></DataTable>
  </HysysPFD>
  <CaseDescription><CaseName>Methanol feed heating</CaseName><CaseNotes>Feed pump and heater</CaseNotes><BuildNumber>8905</BuildNumber><CaseMode>SteadyState</CaseMode></CaseDescription>
  <Components><Component><Name>H2O</Name><Formula>H2O</Formula></Component><Component><Name>Methanol</Name><Formula>CH3OH</Formula></Component></Components>
  <FluidPackages><FluidPackage><PropertyPackage><Method>NRTL</Method></PropertyPackage></FluidPackage></FluidPackages>
  <OilManager />
  <ReactionManager />
  <Streams>
    <Stream><TaggedName>1</TaggedName><Type>MaterialStream</Type></Stream>
    <Stream><TaggedName>2</TaggedName><Type>MaterialStream</Type></Stream>
    <Stream><TaggedName>3</TaggedName><Type>MaterialStream</Type></Stream>
    <Stream><TaggedName>Q-100</TaggedName><Type>EnergyStream</Type></Stream>
  </Streams>
  <Blocks>
    <Block><Type>Pump</Type><TaggedName>P-100</TaggedName><CurveActive>true</CurveActive></Block>
    <Block><Type>Heater</Type><TaggedName>E-100</TaggedName></Block>
    <Block><Type>PropertyTable</Type><TaggedName>PT-1</TaggedName></Block>
  </Blocks>
  <FlowSheets><FlowSheet><Type>Main</Type></FlowSheet></FlowSheets>
  <TabbedSummaryGridTemplateCol><Template Name="Streams" /></TabbedSummaryGridTemplateCol>
</HysysCase>
