<?xml version="1.0" encoding="utf-8"?>
<!-- Turns business objects (BusinessObjects.xslt) into data controllers: for each object its
     command (command1, which selects the object's fields), its fields, a grid and two forms,
     and the actions of the grid, the forms and the action bar. ReportsEnabled adds the report
     actions and BatchEditEnabled the batch edit; the other parameters concern the application
     and leave a controller as it is. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns="urn:schemas-velsalia-com:data-aquarium">
  <xsl:output method="xml" indent="yes"/>
  <xsl:param name="ReportsEnabled" select="'false'"/>
  <xsl:param name="FactoryEnabled" select="'true'"/>
  <xsl:param name="BatchEditEnabled" select="'false'"/>
  <xsl:param name="IsPremium" select="'false'"/>
  <xsl:param name="RelationshipExplorer" select="'false'"/>
  <xsl:param name="EnableTransactions" select="'false'"/>
  <xsl:param name="SearchOnStartInLookups" select="'false'"/>
  <xsl:param name="TargetFramework" select="''"/>
  <xsl:param name="AzureFactory" select="'false'"/>
  <xsl:param name="SharePointFactory" select="'false'"/>
  <xsl:param name="ActionColumn" select="'false'"/>

  <xsl:template match="/businessObjects">
    <dataControllerCollection>
      <xsl:apply-templates select="businessObject"/>
    </dataControllerCollection>
  </xsl:template>

  <xsl:template match="businessObject">
    <xsl:variable name="q" select="@quote"/>
    <dataController name="{@name}" conflictDetection="overwriteChanges" label="{@label}">
      <commands>
        <command id="command1" type="Text">
          <text>
            <xsl:text>select </xsl:text>
            <xsl:for-each select="field">
              <xsl:if test="position() &gt; 1">, </xsl:if>
              <xsl:value-of select="concat($q, @name, $q)"/>
            </xsl:for-each>
            <xsl:value-of select="concat(' from ', $q, @schema, $q, '.', $q, @name, $q)"/>
          </text>
        </command>
      </commands>
      <fields>
        <xsl:for-each select="field">
          <field>
            <xsl:copy-of select="@*[not(name() = 'hidden' or name() = 'create')]"/>
          </field>
        </xsl:for-each>
      </fields>
      <views>
        <view id="grid1" type="Grid" commandId="command1" label="{@label}">
          <dataFields>
            <xsl:apply-templates select="field[position() &lt;= current()/@gridFields]"/>
          </dataFields>
        </view>
        <view id="editForm1" type="Form" commandId="command1" label="Review {@label}">
          <categories>
            <category id="c1" headerText="{@label}">
              <dataFields>
                <xsl:apply-templates select="field"/>
              </dataFields>
            </category>
          </categories>
        </view>
        <view id="createForm1" type="Form" commandId="command1" label="New {@label}">
          <categories>
            <category id="c1" headerText="New {@label}">
              <dataFields>
                <xsl:apply-templates select="field[not(@create = 'false')]"/>
              </dataFields>
            </category>
          </categories>
        </view>
      </views>
      <actions>
        <actionGroup id="ag1" scope="Grid">
          <action id="a1" commandName="Select" commandArgument="editForm1"/>
          <action id="a2" commandName="Edit"/>
          <action id="a3" commandName="Delete"/>
        </actionGroup>
        <actionGroup id="ag2" scope="Form">
          <action id="a1" commandName="Edit"/>
          <action id="a2" commandName="Delete"/>
          <action id="a3" commandName="Cancel"/>
          <action id="a4" whenLastCommandName="Edit" commandName="Update"/>
          <action id="a5" whenLastCommandName="New" commandName="Insert"/>
        </actionGroup>
        <actionGroup id="ag3" scope="ActionBar" headerText="New">
          <action id="a1" commandName="New" commandArgument="createForm1"/>
          <xsl:if test="$BatchEditEnabled = 'true'">
            <action id="a2" commandName="BatchEdit"/>
          </xsl:if>
        </actionGroup>
        <xsl:if test="$ReportsEnabled = 'true'">
          <actionGroup id="ag4" scope="ActionBar" headerText="Report">
            <action id="a1" commandName="ReportAsPdf"/>
            <action id="a2" commandName="ReportAsExcel"/>
          </actionGroup>
        </xsl:if>
      </actions>
    </dataController>
  </xsl:template>

  <xsl:template match="field">
    <dataField fieldName="{@name}">
      <xsl:copy-of select="@hidden"/>
    </dataField>
  </xsl:template>
</xsl:stylesheet>
